using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using MiraVia.Core.AbilityManagement;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>The mod's abilities, in registration order; they join the game's ability list once it exists.</summary>
    internal static class AbilityRegistry
    {
        private static readonly List<CustomAbility> abilities = new List<CustomAbility>();

        internal static IReadOnlyList<CustomAbility> All => abilities;

        public static void Add(CustomAbility ability)
        {
            if (ability == null || string.IsNullOrEmpty(ability.Name) || ability.IsTemplate == null || ability.Setup == null)
            {
                Plugin.Log?.LogWarning("Yetenek kaydi eksik: ad, sablon secici ve kurulum gerekli");
                return;
            }
            if (abilities.Contains(ability))
            {
                return;
            }
            abilities.Add(ability);
            // Injects at once when the game's list exists; otherwise the patch on the list's building does it.
            AbilityInjector.Inject(SteamManager.instance);
        }
    }
}

namespace MiraVia.Core.AbilityManagement
{
    /// <summary>Puts the registered abilities into SteamManager.instance.abilityIcons.sprites.</summary>
    internal static class AbilityInjector
    {
        // The clone made for each ability; it is made once and added again if the game builds a new list.
        private static readonly Dictionary<CustomAbility, GameObject> clones = new Dictionary<CustomAbility, GameObject>();
        private static readonly HashSet<CustomAbility> failed = new HashSet<CustomAbility>();
        private static readonly HashSet<CustomAbility> missing = new HashSet<CustomAbility>();
        private static GameObject holder;

        internal static void Inject(SteamManager steam)
        {
            if (steam == null || steam.abilityIcons == null || steam.abilityIcons.sprites == null)
            {
                return;
            }
            List<NamedSprite> list = steam.abilityIcons.sprites;
            foreach (CustomAbility ability in AbilityRegistry.All)
            {
                if (!failed.Contains(ability))
                {
                    InjectOne(ability, list);
                }
            }
        }

        private static void InjectOne(CustomAbility ability, List<NamedSprite> list)
        {
            if (clones.TryGetValue(ability, out GameObject clone) && clone != null)
            {
                foreach (NamedSprite e in list)
                {
                    if (e != null && e.associatedGameObject == clone)
                    {
                        return;
                    }
                }
                list.Add(Entry(ability, clone));
                return;
            }

            NamedSprite source = null;
            foreach (NamedSprite e in list)
            {
                // The null checks come first: the selectors use associatedGameObject unguarded.
                if (e == null || e.associatedGameObject == null)
                {
                    continue;
                }
                try
                {
                    if (ability.IsTemplate(e))
                    {
                        source = e;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Yetenek sablonu sorulamadi (" + ability.Name + "): " + ex.Message);
                }
            }
            if (source == null)
            {
                // A list built later may hold the template; the warning is given once.
                if (missing.Add(ability))
                {
                    Plugin.Log.LogWarning("Yetenek sablonu bulunamadi: " + ability.Name);
                }
                return;
            }

            // Under an inactive parent the clone does not run; copies the game makes from it come out as the
            // template's copies would.
            if (holder == null)
            {
                holder = new GameObject("MitarelMod_AbilityTemplates");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            clone = UnityEngine.Object.Instantiate(source.associatedGameObject, holder.transform);
            clone.name = ability.Name;
            try
            {
                ability.Setup(clone, source);
            }
            catch (Exception ex)
            {
                failed.Add(ability);
                UnityEngine.Object.Destroy(clone);
                Plugin.Log.LogWarning("Yetenek kurulamadi (" + ability.Name + "): " + ex.Message);
                return;
            }
            clones[ability] = clone;
            list.Add(Entry(ability, clone));
            Plugin.Log.LogInfo("Yetenek eklendi: " + ability.Name);
        }

        private static NamedSprite Entry(CustomAbility ability, GameObject clone)
        {
            return new NamedSprite
            {
                associatedGameObject = clone,
                sprite = AbilityIcons.Get(ability),
                name = ability.DisplayName()
            };
        }
    }

    /// <summary>Each time the game builds its ability list, the registered abilities join it.</summary>
    [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.BuildAbilityList))]
    internal static class Patch_SteamManager_BuildAbilityList
    {
        private static void Postfix(SteamManager __instance)
        {
            AbilityInjector.Inject(__instance);
        }
    }

    /// <summary>Ability icons: the png next to the plug-in, or a plain generated one.</summary>
    internal static class AbilityIcons
    {
        private static readonly Dictionary<CustomAbility, Sprite> icons = new Dictionary<CustomAbility, Sprite>();
        private const int Size = 64;

        internal static Sprite Get(CustomAbility ability)
        {
            if (icons.TryGetValue(ability, out Sprite icon) && icon != null)
            {
                return icon;
            }
            Texture2D tex = Load(ability.IconFile) ?? Placeholder(ability.PlaceholderColor);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // One world unit along the longer side, pivot in the middle, as the pen's own sprites.
            icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), Mathf.Max(tex.width, tex.height));
            icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
            icon.name = ability.Name;
            icons[ability] = icon;
            return icon;
        }

        private static Texture2D Load(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, file);
                if (path == null || !File.Exists(path))
                {
                    return null;
                }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(File.ReadAllBytes(path)))
                {
                    return tex;
                }
                Plugin.Log.LogWarning("Simge okunamadi: " + file);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Simge okunamadi: " + file + " (" + ex.Message + ")");
            }
            return null;
        }

        // A rounded square in the colour with a light ring in the middle, smoothed by 2x2 samples per pixel.
        private static Texture2D Placeholder(Color color)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            var pixels = new Color32[Size * Size];
            Color light = Color.Lerp(color, Color.white, 0.75f);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float body = 0f, glyph = 0f;
                    for (int j = 0; j < 2; j++)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            // u, v in -0.5..0.5 across the icon.
                            float u = (x + 0.25f + i * 0.5f) / Size - 0.5f;
                            float v = (y + 0.25f + j * 0.5f) / Size - 0.5f;
                            float qx = Mathf.Max(Mathf.Abs(u) - 0.3f, 0f), qy = Mathf.Max(Mathf.Abs(v) - 0.3f, 0f);
                            body += Mathf.Sqrt(qx * qx + qy * qy) <= 0.16f ? 0.25f : 0f;
                            float r = Mathf.Sqrt(u * u + v * v);
                            glyph += r >= 0.14f && r <= 0.22f ? 0.25f : 0f;
                        }
                    }
                    Color c = Color.Lerp(color, light, glyph);
                    c.a = body;
                    pixels[y * Size + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }
    }
}
