using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// A new ability built from one of the game's abilities: the registry clones the template's prefab, lets Setup
    /// turn the clone into the new ability and adds it to the game's ability list with its own icon.
    /// </summary>
    internal sealed class CustomAbility
    {
        public string Name { get; set; }

        /// <summary>Icon file (png) next to the plug-in; when it is missing a plain icon in PlaceholderColor is made.</summary>
        public string IconFile { get; set; }

        public Color PlaceholderColor { get; set; } = Color.white;

        /// <summary>Picks the game's ability entry to clone; it is only asked about entries that have a GameObject.</summary>
        public Func<NamedSprite, bool> IsTemplate { get; set; }

        /// <summary>Turns the clone (never the game's own prefab) into the new ability; the entry is the template's.</summary>
        public Action<GameObject, NamedSprite> Setup { get; set; }

        /// <summary>Displayed names by language; Name is used for any other language.</summary>
        public Dictionary<Language, string> Translations { get; } = new Dictionary<Language, string>();

        /// <summary>The name in the game's current language.</summary>
        internal string DisplayName()
        {
            Settings settings = Settings.Get();
            return settings != null && Translations.TryGetValue(settings.Language, out string name) ? name : Name;
        }
    }
}
