using System.Globalization;
using System.IO;
using BoplFixedMath;

namespace Example
{
    /// <summary>
    /// The scenario's "spawn" command: makes what the game's other abilities make. Words after the kind are numbers;
    /// owner defaults to -1.
    ///   arrow|missile|rock|boulder x y vx vy [owner]
    ///   grenade x y vx vy [owner] [fuse seconds, 2]
    ///   blackhole x y vx vy [owner] [mass, 1]
    ///   laser x y dx dy [owner] [seconds, 1]
    ///   ray scale|duplicator|quantum x y dx dy [owner]
    /// </summary>
    public static class Spawns
    {
        public static void Spawn(string kind, string[] args)
        {
            string k = kind.ToLowerInvariant();
            if (k == "ray" || k == "rayshot")
            {
                Spawner.RayShot(args[0].ToLowerInvariant(), V(args, 1), V(args, 3), Owner(args, 5));
                return;
            }
            Vec2 at = V(args, 0), v = V(args, 2);
            int owner = Owner(args, 4);
            switch (k)
            {
                case "arrow": Spawner.Arrow(at, v, owner); break;
                case "missile": Spawner.Missile(at, v, owner); break;
                case "grenade": Spawner.Grenade(at, v, owner, F(args, 5, 2)); break;
                case "rock": Spawner.Rock(at, v, owner); break;
                case "boulder": Spawner.Boulder(at, v, owner); break;
                case "blackhole": Spawner.BlackHole(at, v, F(args, 5, 1), owner); break;
                case "laser": case "beam": Spawner.LaserBeam(at, v, F(args, 5, 1), owner); break;
                default: throw new InvalidDataException("Unknown spawn kind: " + kind);
            }
        }

        private static Fix F(string[] a, int i, double fallback) =>
            (Fix)(i < a.Length ? double.Parse(a[i], CultureInfo.InvariantCulture) : fallback);

        private static Vec2 V(string[] a, int i) => new Vec2(F(a, i, 0), F(a, i + 1, 0));

        private static int Owner(string[] a, int i) => i < a.Length ? int.Parse(a[i], CultureInfo.InvariantCulture) : -1;
    }
}
