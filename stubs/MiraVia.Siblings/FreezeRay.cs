// Stand-in for the sibling FreezeRay ability (another assembly): its shot, the ice it leaves and the queries on that ice.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>The freeze ray's shot, and the ice on what it hit: layers that thaw one after another.</summary>
    public static class FreezeManager
    {
        private static readonly Fix Range = (Fix)40;
        private static readonly Fix LayerTime = (Fix)3;
        // A frozen object and the simulation time its last layer of ice thaws.
        private static readonly Dictionary<GameObject, Fix> thaw = new Dictionary<GameObject, Fix>();

        /// <summary>
        /// One shot from origin along dir: the first player or body on the ray gets a layer of ice; a shot that meets
        /// nothing before the water freezes the water there.
        /// </summary>
        public static void Shoot(Vec2 origin, Vec2 dir)
        {
            dir = Vec2.NormalizedSafe(dir);
            bool wet = Constants.leveltype != LevelType.space && dir.y < Fix.Zero && origin.y > Constants.WATER_HEIGHT;
            Fix best = wet ? Fix.Min(Range, (origin.y - Constants.WATER_HEIGHT) / -dir.y) : Range;
            GameObject first = null;
            RaycastInformation hit = DetPhysics.Get() != null ? DetPhysics.Get().RaycastToClosest(origin, dir, best, ~0) : default;
            if (hit && hit.pp.fixTrans != null)
            {
                first = hit.pp.fixTrans.gameObject;
                best = hit.nearDist;
            }
            foreach (Player p in Players())
            {
                Fix near = Fix.Zero, far = Fix.Zero;
                if (!Raycast.RayCastRoundedRect(origin, dir, Disc(p), ref near, ref far) || far < Fix.Zero || near >= best) continue;
                first = p.Slime.gameObject;
                best = Fix.Max(near, Fix.Zero);
            }
            if (first != null)
            {
                Fix now = Updater.SimTimePassed;
                thaw[first] = (thaw.TryGetValue(first, out Fix t) && t > now ? t : now) + LayerTime;
            }
            else if (wet && best < Range)
            {
                Combos.IceSurfaces.OnWaterHit(origin + dir * best);
            }
        }

        public static bool IsPlayerFrozen(int playerId)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(playerId);
            return p != null && p.Slime != null && IsFrozen(p.Slime.gameObject);
        }

        public static bool IsFrozen(GameObject go) => Layers(go) > 0;

        /// <summary>The layers of ice still on go (each thaws in LayerTime).</summary>
        internal static int Layers(GameObject go)
        {
            int n = 0;
            if (go != null && thaw.TryGetValue(go, out Fix t))
                for (Fix left = t - Updater.SimTimePassed; left > Fix.Zero; left -= LayerTime) n++;
            return n;
        }

        /// <summary>The ice cubes: frozen players (discs) and frozen rounded bodies.</summary>
        internal static IEnumerable<(GameObject go, RoundedRect shape)> Cubes()
        {
            foreach (Player p in Players())
                if (IsFrozen(p.Slime.gameObject)) yield return (p.Slime.gameObject, Disc(p));
            DetPhysics dp = DetPhysics.Get();
            for (int i = 0; dp != null && i < dp.roundedRects.Length; i++)
            {
                FixTransform ft = dp.roundedRects.physicsParents[i].fixTrans;
                if (ft != null && IsFrozen(ft.gameObject)) yield return (ft.gameObject, dp.roundedRects.colliders[i]);
            }
        }

        private static IEnumerable<Player> Players()
        {
            foreach (Player p in PlayerHandler.Get()?.PlayerList() ?? new List<Player>())
                if (p.IsAlive && p.Slime != null && p.Slime.playerPhysics != null) yield return p;
        }

        private static RoundedRect Disc(Player p) =>
            new RoundedRect { position = p.Position, right = Vec2.right, radius = p.Slime.playerPhysics.radius };
    }
}

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>Where a shot hits the water: a floe of ice there.</summary>
    public static class IceSurfaces
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnWaterHit(Vec2 hit)
        {
            StickyRoundedRectangle floe = Spawner.Platform(new Vec2(hit.x, Constants.WATER_HEIGHT), new Vec2((Fix)1.5, (Fix)0.3), (Fix)0.3);
            floe.platformType = PlatformType.Ice;
            IceBoulders.Made.RemoveAll(m => m == null);
            IceBoulders.Made.Add(floe);
        }
    }

    /// <summary>The blocks of ice the ray made.</summary>
    public static class IceBoulders
    {
        internal static readonly List<StickyRoundedRectangle> Made = new List<StickyRoundedRectangle>();

        public static bool IsOurs(StickyRoundedRectangle platform) => platform != null && Made.Contains(platform);
    }

    /// <summary>Platforms of the level the ray iced over for a while.</summary>
    public static class IcePlatforms
    {
        public static bool IsTemporarilyIced(StickyRoundedRectangle platform) =>
            platform != null && !IceBoulders.IsOurs(platform) && FreezeManager.IsFrozen(platform.gameObject);
    }

    /// <summary>Rays meeting ice: the first ice cube on a ray, and the ice on an object.</summary>
    public static class RayBounce
    {
        public static bool FirstIceCube(Vec2 origin, Vec2 dir, Fix limit, out Fix dist, out Vec2 normal) =>
            FirstIceCubeLayers(origin, dir, limit, out dist, out normal, out _);

        public static bool FirstIceCubeLayers(Vec2 origin, Vec2 dir, Fix limit, out Fix dist, out Vec2 normal, out int layers)
        {
            dir = Vec2.NormalizedSafe(dir);
            dist = limit;
            normal = Vec2.zero;
            layers = 0;
            foreach ((GameObject go, RoundedRect shape) in FreezeManager.Cubes())
            {
                Fix near = Fix.Zero, far = Fix.Zero;
                if (!Raycast.RayCastRoundedRect(origin, dir, shape, ref near, ref far) || near < Fix.Zero || near > dist) continue;
                dist = near;
                normal = shape.Normal(origin + dir * near);
                layers = FreezeManager.Layers(go);
            }
            return layers > 0;
        }

        public static int IceLayers(GameObject go) => FreezeManager.Layers(go);

        public static bool IsIce(GameObject go) => IceLayers(go) > 0;
    }
}
