using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MiraVia.Abilities.Possession;

// Asks another loaded mod with this class first (not a copy of this one), looked
// up BY NAME; when none is loaded, falls back to the game's own player list and
// team check.
internal static class ShadowClones
{
    private static bool looked;
    private static MethodInfo combatants;
    private static MethodInfo sameSide;

    private static void Look()
    {
        // Runs once. A copy loaded after the first call is never found.
        if (looked) return;
        looked = true;
        var mine = typeof(ShadowClones).Assembly;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Another copy of this mod would ask this one back, endlessly.
            if (asm.GetName().Name == mine.GetName().Name) continue;
            var t = asm.GetType("MiraVia.Abilities.Possession.ShadowClones", false);
            if (t == null) continue;
            combatants = t.GetMethod("Combatants",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, Type.EmptyTypes, null);
            sameSide = t.GetMethod("SameSide",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(int), typeof(int) }, null);
            // Stops at the first other copy, even if either method was not found on it.
            return;
        }
    }

    public static IEnumerable<Player> Combatants()
    {
        Look();
        if (combatants != null)
        {
            // A result that is not IEnumerable<Player> falls through to the game's list.
            if (combatants.Invoke(null, null) is IEnumerable<Player> theirs) return theirs;
        }
        var ph = PlayerHandler.Get();
        // Before the game has a player handler there are no combatants.
        if (ph is null) return Enumerable.Empty<Player>();
        return ph.PlayerList();
    }

    public static bool SameSide(int a, int b)
    {
        Look();
        if (sameSide != null) return (bool)sameSide.Invoke(null, new object[] { a, b });
        // A player is on their own side even when they can't be found.
        if (a == b) return true;
        var ph = PlayerHandler.Get();
        var first = ph?.GetPlayer(a);
        var second = ph?.GetPlayer(b);
        // False when either player is missing.
        return first is object && second is object && first.Team == second.Team;
    }
}
