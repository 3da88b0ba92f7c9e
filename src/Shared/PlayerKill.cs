using System.Collections.Generic;

namespace MiraVia.Shared
{
    /// <summary>The slime that currently stands for a player, and whether it may be killed.</summary>
    internal static class PlayerKill
    {
        private static readonly Dictionary<int, SlimeController> slimes = new Dictionary<int, SlimeController>();

        /// <summary>
        /// The player's SlimeController, active or not (callers check that), or null. An active cached slime is
        /// returned at once; otherwise every slime is searched.
        /// </summary>
        public static SlimeController SlimeOf(Player player)
        {
            if (player == null)
            {
                return null;
            }
            int id = player.Id;
            if (slimes.TryGetValue(id, out SlimeController cached) && Belongs(cached, id) && cached.gameObject.activeInHierarchy)
            {
                return cached;
            }
            SlimeController best = null;
            foreach (SlimeController s in UnityEngine.Object.FindObjectsOfType<SlimeController>(true))
            {
                if (Belongs(s, id) && (best == null || Before(s, best)))
                {
                    best = s;
                }
            }
            if (best != null)
            {
                slimes[id] = best;
            }
            else
            {
                slimes.Remove(id);
            }
            return best;
        }

        /// <summary>
        /// Whether killing this slime now is allowed: it is alive and active, its player lives, and a round is on.
        /// The caller checks the player's invulnerability itself.
        /// </summary>
        public static bool CanKillNow(SlimeController slime)
        {
            if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy)
            {
                return false;
            }
            PlayerHandler handler = PlayerHandler.Get();
            Player player = handler != null ? handler.GetPlayer(slime.GetPlayerId()) : null;
            return player != null && player.IsAlive && RoundManager.IsRoundRunning;
        }

        private static bool Belongs(SlimeController s, int id)
        {
            return s != null && !s.IsDestroyed && s.GetPlayerId() == id;
        }

        // The same choice on every client whatever order the search finds them in: an active slime before an
        // inactive one, then the one made last.
        private static bool Before(SlimeController a, SlimeController b)
        {
            bool aActive = a.gameObject.activeInHierarchy;
            if (aActive != b.gameObject.activeInHierarchy)
            {
                return aActive;
            }
            return a.GetInstanceID() > b.GetInstanceID();
        }
    }

    /// <summary>player.SlimeOf(); PlayerKill keeps the plain static, which `using static` imports.</summary>
    internal static class PlayerKillExtensions
    {
        public static SlimeController SlimeOf(this Player player)
        {
            return PlayerKill.SlimeOf(player);
        }
    }
}
