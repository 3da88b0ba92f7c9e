// Stand-in for the sibling CancerBeam ability (another assembly): its bolts, which fly and bounce off the water.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>The bolts in flight: they fly straight, bounce off the water and die when their life is over.</summary>
    public class CancerBolts : MonoBehaviour
    {
        public class Bolt
        {
            public Vec2 Pos;
            public Vec2 Vel;
            public Fix Age;
            public bool Dead;
        }

        private static readonly Fix Life = (Fix)3;
        private static CancerBolts current;
        private readonly List<Bolt> bolts = new List<Bolt>();

        /// <summary>A bolt fired from pos with velocity vel.</summary>
        public static Bolt Fire(Vec2 pos, Vec2 vel)
        {
            if (current == null) current = new GameObject("CancerBolts").AddComponent<CancerBolts>();
            Bolt b = new Bolt { Pos = pos, Vel = vel };
            current.bolts.Add(b);
            return b;
        }

        // One step a frame (the host runs one simulation step a frame). A bolt that comes down to the water skims it
        // 0.02 above the line and bounces there.
        private void Update()
        {
            Fix dt = GameTime.FixedTimeStep;
            Fix skim = Constants.WATER_HEIGHT + (Fix)0.02;
            foreach (Bolt b in bolts)
            {
                b.Age += dt;
                b.Pos += b.Vel * dt;
                if (Constants.leveltype != LevelType.space && b.Vel.y < Fix.Zero && b.Pos.y <= skim)
                {
                    b.Pos = new Vec2(b.Pos.x, skim);
                    Bounced(b);
                }
                if (b.Age >= Life) b.Dead = true;
            }
            bolts.RemoveAll(b => b.Dead);
        }

        /// <summary>The bolt bounces off the water: its fall turns into a rise. True when it bounced.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Bounced(Bolt b)
        {
            b.Vel = new Vec2(b.Vel.x, -b.Vel.y);
            return true;
        }
    }
}
