using System;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>The game's Unity layers, found by name; -1 (matches nothing) when the game has no such layer.</summary>
    internal static class GameLayers
    {
        private static bool ready;

        public static int Wall { get; private set; } = -1;
        public static int Player { get; private set; } = -1;
        public static int Projectile { get; private set; } = -1;
        public static int RigidBodyAffector { get; private set; } = -1;

        /// <summary>Safe to call before every read; the lookup is done once the game's layers exist.</summary>
        public static void Init()
        {
            if (ready)
            {
                return;
            }
            Wall = Find("wall");
            Player = Find("player");
            Projectile = Find("projectile");
            RigidBodyAffector = Find("rigidbodyaffector");
            // Before the game names its layers nothing is found; Init then looks again on the next call.
            ready = Wall >= 0 || Player >= 0 || Projectile >= 0 || RigidBodyAffector >= 0;
        }

        private static int Find(string name)
        {
            for (int layer = 0; layer < 32; layer++)
            {
                if (string.Equals(LayerMask.LayerToName(layer), name, StringComparison.OrdinalIgnoreCase))
                {
                    return layer;
                }
            }
            return -1;
        }
    }
}
