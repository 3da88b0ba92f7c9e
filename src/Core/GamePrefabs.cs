using System.Collections.Generic;

namespace MiraVia.Core
{
    /// <summary>Prefabs of the game that the mod reuses.</summary>
    internal static class GamePrefabs
    {
        private static Boulder boulder;
        private static bool reported;

        /// <summary>
        /// The game's boulder prefab, the one the throw ability (MachoThrow2) spawns; found in the game's ability
        /// list and kept until it is destroyed.
        /// </summary>
        public static Boulder Boulder
        {
            get
            {
                if (boulder != null)
                {
                    return boulder;
                }
                boulder = FindBoulder();
                if (boulder == null && !reported)
                {
                    reported = true;
                    Plugin.Log.LogWarning("Kaya kalibi bulunamadi: kalem murekkebi govde olusturamaz");
                }
                return boulder;
            }
        }

        private static Boulder FindBoulder()
        {
            SteamManager steam = SteamManager.instance;
            List<NamedSprite> list = steam != null && steam.abilityIcons != null ? steam.abilityIcons.sprites : null;
            if (list == null)
            {
                return null;
            }
            foreach (NamedSprite e in list)
            {
                MachoThrow2 macho = e != null && e.associatedGameObject != null ? e.associatedGameObject.GetComponent<MachoThrow2>() : null;
                if (macho != null && macho.boulderPrefab != null)
                {
                    return macho.boulderPrefab;
                }
            }
            return null;
        }
    }
}
