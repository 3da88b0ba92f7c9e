using System;
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;
using static MiraVia.Abilities.MagicPen.PenManager;
using static Tests.TestWorld;

namespace Tests
{
    public class SlickTests
    {
        private const string Level = "platform 0 0 6 1\nplayer 4 -3 3 1 pad pen\n";
        private const string Right = "stick 4 1 0\nrun 30\nstick 4 none\n";
        // Drawn over the water, a green stroke falls in and melts into a slick about x 11.4 to 12.2.
        private const string IntoWater = "stick 4 1 -0.5\nrun 40\nstick 4 none\ndraw 4 12 -6\nrun 90\n";

        // Player 4 casts the pen with the colour, then the rest runs.
        private static Scenario Pen(string level, Ink color, string rest)
        {
            Scenario s = Scenario.Run(level + "run 20");
            Cast(s, 4, color);
            Do(s, rest);
            return s;
        }

        private static PlayerPhysics Physics(int id) => P(id).Slime.playerPhysics;

        [Fact]
        public void GreenInkFallingIntoTheWaterMeltsIntoASlickDrawnOnTheWater()
        {
            int melts = DebugWaterMelts;
            Scenario s = Pen(Level, Ink.Green, IntoWater);
            Slick sl = Assert.Single(Slicks);
            Assert.Equal(melts + 1, DebugWaterMelts);
            Assert.True(sl.Color == Ink.Green && !sl.Frozen && SlickAt((Fix)11.8) && !SlickAt((Fix)13));
            Assert.InRange(sl.Look.transform.position.x, 11.4f, 12.2f);
            Assert.Equal(-10f, sl.Look.transform.position.y);
            // Its look: ink on the water, and an ice crust once the FreezeRay's water hit freezes it.
            Assert.Contains(sl.Look.GetComponentsInChildren<SpriteRenderer>(), r => r.sprite == PenArt.WaterInk);
            FreezeSlicks(sl.X);
            s.Exec("run 30");
            Assert.Contains(sl.Look.GetComponentsInChildren<SpriteRenderer>(true), r => r.sprite == IceArt.Pixel && r.enabled && r.color.a > 0.5f);
        }

        [Fact]
        public void GunRaysAndLaserBeamsEndOnASlick()
        {
            int absorbs = DebugSlickAbsorbs, beams = DebugSlickBeams;
            // The scale gun's ray meets the water at x 12 (on the slick), the duplicator's at x 15 (open water).
            Pen(Level, Ink.Green, IntoWater + "spawn ray scale 8 0 1 -2.5\nspawn ray duplicator 20 0 -1 -2\nspawn laser 8 0 1 -2.5\nspawn laser 20 0 -1 -2\nrun 2");
            Assert.Equal(absorbs + 1, DebugSlickAbsorbs);
            Assert.True(DebugSlickBeams > beams);
            DetPhysics dp = DetPhysics.Get();
            Assert.Equal(Math.Sqrt(116), (double)dp.beamBodies[0].distance, 3);
            // The beams' looks show it too: no reflection over the slick, a reflection over open water.
            LaserBeamLook[] looks = UnityEngine.Object.FindObjectsOfType<LaserBeamLook>(false);
            Assert.True(!looks.Single(l => l.beam.position.x == (Fix)8).reflects && looks.Single(l => l.beam.position.x == (Fix)20).reflects);
        }

        // With the siblings loaded (in a process of its own: they stay loaded): a green slick about x 11.4 to 12.2, two
        // CancerBeam bolts reaching the water at x 12 and 16, and two FreezeRay shots meeting the water at x 15, then 12.
        private const string Siblings = "siblings\nplatform 0 0 6 1\nplayer 1 -3 3 1 pad pen\nrun 20\nhold 1 ability1\n"
            + "run 1\nrelease 1 ability1\nhold 1 ability2\nrun 1\nrelease 1 ability2\nstick 1 1 -0.5\nrun 40\nstick 1 none\ndraw 1 12 -6\n"
            + "run 90\nsiblings bolt 8 -5 8 -10\nsiblings bolt 16 -5 0 -10\nsiblings freeze 20 0 -1 -2\nrun 40\nprint\n"
            + "siblings freeze 8 0 1 -2.5\nrun 1\nprint\n";

        [Fact]
        public void ACancerBoltDiesOnASlickAndTheFreezeRayFreezesIt()
        {
            string[] p = RunExample(Siblings);
            Assert.Contains("slick Green at x 11.78\n", p[1]);
            Assert.Contains("DebugSlickBolts = 1\n", p[1]);
            Assert.Contains("slick Green at x 11.78, frozen\n", p[2]);
            Assert.Contains("DebugSlickFreezes = 1\n", p[2]);
        }

        [Fact]
        public void APlayerWalksRoundTheOutlineOfClosedInk()
        {
            Scenario s = Pen(Level, Ink.Blue, Right + "draw 4 14 4 14 1 8 1 8 4 13.5 4\nrun 5\nplayer 2 11 7 2 pad\nrun 40\n"
                + "hold 2 d\nrun 20\nrelease 2 d\nhold 2 s\nrun 40\nrelease 2 s\nhold 2 a\nrun 15");
            Stroke box = Strokes.Single(st => st.Closed);
            PlayerPhysics p2 = Physics(2);
            Assert.Same(box, Surface(p2.getAttachedGround()));
            // Under the box (its bottom edge is at y 1): walked along the right side and round the corner.
            Vec2 at = P(2).Position;
            Assert.True(at.y < (Fix)0.5 && at.x > (Fix)8 && at.x < (Fix)13, $"at {(double)at.x}, {(double)at.y}");
        }

        [Fact]
        public void PlayersLandOnInkAndCannotWalkIntoIt()
        {
            int blocks = DebugBlocks, sticks = DebugSticks;
            // An ink box at head height over the platform: player 2 walks right into it.
            const string Wide = "platform 0 0 8 1\nplayer 4 -6 3 1 pad pen\n";
            Pen(Wide, Ink.Blue, "stick 4 1 0\nrun 24\nstick 4 none\ndraw 4 6 3.6 6 2.2 1 2.2 1 3.6 5.5 3.6\nrun 5\nplayer 2 -3 3 2 pad\nrun 30\nhold 2 d\nrun 60");
            Assert.True(DebugBlocks > blocks);
            Assert.InRange((double)P(2).Position.x, 0.5, 1.2);
            // Player 2 hovers with an open pen; a green box falls onto him and he is stuck to it.
            Pen(Wide + "player 2 12 6 2 pad pen\nhold 2 ability1\n", Ink.Green, "release 2 ability1\nstick 4 1 0.3\nrun 50\nstick 4 none\n"
                + "draw 4 14 10 14 9 11 9 11 10 13.5 10\nrun 60");
            Assert.Equal(sticks + 1, DebugSticks);
            Assert.Same(Strokes.Single(st => st.Color == Ink.Green), SegOf(Physics(2).getAttachedGround()).Stroke);
        }

        [Fact]
        public void APlayerRidesTheLegsOfALineStillBeingDrawn()
        {
            int hops = DebugHops;
            // Player 4 keeps the pen's button held, so the line stays a stroke in progress with no outline.
            Pen(Level, Ink.Blue, "stick 4 1 -0.08\nrun 30\nhold 4 ability1\nstick 4 1 0\nrun 14\nstick 4 1 0.5\nrun 10\nstick 4 none\n"
                + "player 2 9 7 2 pad\nrun 40\nhold 2 d\nrun 40");
            Stroke line = Strokes.Single(st => st.State == State.Drawing);
            Seg leg = SegOf(Physics(2).getAttachedGround());
            Assert.Same(line, leg.Stroke);
            Assert.True(line.Segs.IndexOf(leg) > 8 && DebugHops > hops + 8, $"leg {line.Segs.IndexOf(leg)}, hops {DebugHops - hops}");
            // The other legs were muted only during the step.
            Assert.All(line.Segs, g => Assert.True(g.Body.hitbox.enabled));
        }
    }
}
