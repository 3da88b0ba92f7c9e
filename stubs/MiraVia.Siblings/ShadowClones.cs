// Stand-in for the sibling Possession ability (another assembly): who fights (players and their shadow clones) and sides.
using System.Collections.Generic;

namespace MiraVia.Abilities.Possession
{
    public static class ShadowClones
    {
        /// <summary>Everyone who fights: the game's players (this stand-in makes no clones).</summary>
        public static IEnumerable<Player> Combatants() => PlayerHandler.Get()?.PlayerList() ?? new List<Player>();

        public static bool SameSide(int a, int b)
        {
            Player first = PlayerHandler.Get()?.GetPlayer(a), second = PlayerHandler.Get()?.GetPlayer(b);
            return a == b || first != null && second != null && first.Team == second.Team;
        }
    }
}
