using System;

namespace MiraVia.Abilities.SelfStab;

// Asks another loaded mod with this class (not a copy of this one), by name,
// whether a player is berserk. False when no such mod is loaded.
internal static class SelfStabManager
{
    private static bool looked;
    private static System.Reflection.MethodInfo berserk;

    public static bool IsBerserk(int playerId)
    {
        if (!looked)
        {
            // Set before the search, so it runs once. A copy loaded after the first call is never
            // found.
            looked = true;
            var mine = typeof(SelfStabManager).Assembly;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Skipping this assembly, and any other copy of it, keeps the call from reaching
                // itself and recursing forever.
                if (a.GetName().Name == mine.GetName().Name) continue;
                var t = a.GetType("MiraVia.Abilities.SelfStab.SelfStabManager", false);
                if (t == null) continue;
                berserk = t.GetMethod("IsBerserk",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(int) }, null);
                break;
            }
        }
        return berserk != null && (bool)berserk.Invoke(null, new object[] { playerId });
    }
}
