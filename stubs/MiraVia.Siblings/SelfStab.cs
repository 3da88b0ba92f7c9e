// Stand-in for the sibling SelfStab ability (another assembly): which players are berserk after stabbing themselves.
using System.Collections.Generic;
using BoplFixedMath;

namespace MiraVia.Abilities.SelfStab
{
    public static class SelfStabManager
    {
        // A player (this round's object) and the simulation time his berserk ends.
        private static readonly Dictionary<Player, Fix> until = new Dictionary<Player, Fix>();

        /// <summary>The player stabs himself: berserk for the given seconds.</summary>
        public static void Stab(int playerId, Fix seconds)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(playerId);
            if (p != null) until[p] = Updater.SimTimePassed + seconds;
        }

        public static bool IsBerserk(int playerId)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(playerId);
            return p != null && p.IsAlive && until.TryGetValue(p, out Fix end) && Updater.SimTimePassed < end;
        }
    }
}
