/*
 * Pen builds a scenario in which player 1 casts with a chosen ink over a floor, after which each
 * test places targets or spawns objects and checks what the ink does to them. Assertions read
 * stroke states, player fates and debug counters that are compared against a baseline taken before
 * the run. Melting, dripping and puddle timings are checked with fixed tick counts, so a test
 * breaks if those timings change.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using Example;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;
using static MiraVia.Abilities.MagicPen.PenManager;
using static Tests.TestWorld;

namespace Tests
{
    // What each ink colour does, and melting, beams, burning and rays.
    public class InkTests
    {
        // Player 1 on a small box casts the pen and cycles to the ink (a player's last colour is kept across rounds);
        // a floor from x 1 to 11 (top y 1). His cursor starts at (-3, 4.1).
        private static Scenario Pen(Ink ink, string more, string floor = "platform 6 0 5 1")
        {
            // The box at x -3 is what player 1 stands on; the floor string can be replaced, as the
            // green landing test does with a moving platform.
            Scenario s = Scenario.Run("platform -3 0 1 1\n" + floor + "\nplayer 1 -3 3 1 pad pen\nrun 20");
            // Cast and Do come from TestWorld; Cast also selects the ink before the further lines
            // run.
            Cast(s, 1, ink);
            Do(s, more);
            return s;
        }

        // A line at y 4 from the box to x 14, then player 2 dropped onto it at x 10.
        private const string Line = "draw 1 6 4 14 4\nplayer 2 10 8 2 pad\n";

        [Fact]
        public void BlueInkIsAPinnedPlatformToStandOn()
        {
            // Sixty ticks give player 2, dropped at y 8, time to land on the line at y 4.
            Scenario s = Pen(Ink.Blue, Line + "run 60");
            Stroke st = Strokes.Single();
            Assert.Equal(State.Solid, st.State);
            Assert.True(P(2).IsAlive);
            // Player 2's ground is one of the ink's segment bodies, not the floor.
            Assert.Equal("MitarelMod_InkSegment", P(2).Slime.playerPhysics.getAttachedGround().name);
            // Knocked out of place, the anchor is snapped back by the next step.
            st.Anchor.body.position = st.Pivot + new Vec2(Fix.One, (Fix)3);
            // One step brings the anchor back to Pivot + Offset, however far it was moved.
            Do(s, "run 1");
            Assert.Equal(st.Pivot + st.Offset, st.Anchor.body.position);
            Assert.True(P(2).Slime.playerPhysics.IsGrounded());
        }

        [Fact]
        public void GreenInkFallsLandsAndSinksAMovingPlatformThatComesBack()
        {
            int landings = DebugLandings;
            // The cursor is moved up before the draw so the ink is made at y 10, above the moving
            // platform, and starts to fall.
            Scenario s = Pen(Ink.Green, "stick 1 8 6\nrun 20\nstick 1 none\ndraw 1 6 10 10 10\nrun 5", "moving 8 0 4 1 0.5 0 0 0");
            Stroke st = Strokes.Single();
            AnimateVelocity home = Object.FindObjectsOfType<AnimateVelocity>(false).Single();
            Assert.Equal(State.Falling, st.State);
            Do(s, "run 60");
            Assert.Equal(State.Landed, st.State);
            Assert.True(DebugLandings > landings);
            // Landing pushes the moving platform's home down, by at most 0.6.
            Assert.True(home.HomePosition.y < Fix.Zero && home.HomePosition.y >= (Fix)(-0.6));
            // After 540 more ticks the ink is gone and the home is back at exactly zero, so the
            // sink is undone.
            Do(s, "run 540");
            Assert.Empty(Strokes);
            Assert.Equal(Fix.Zero, home.HomePosition.y);
        }

        [Fact]
        public void FallingGreenInkCrushesAGroundedPlayer()
        {
            int crushes = DebugCrushes;
            // Player 2 stands at x 6, under the stroke drawn at y 12 from x 4 to 8, so the falling
            // ink lands on him.
            Scenario s = Pen(Ink.Green, "player 2 6 3 2 pad\nstick 1 7 8\nrun 22\nstick 1 none\ndraw 1 4 12 8 12\nrun 60");
            Assert.False(P(2).IsAlive);
            // The kill is credited to the pen's owner, player 1.
            Assert.Equal(1, P(2).KilledBy);
            Assert.Equal(crushes + 1, DebugCrushes);
            // The crush's debris: drawn bits that are gone once their life is over.
            List<GameObject> bits = Named("MitarelMod_Debris");
            Assert.NotEmpty(bits);
            Assert.All(bits, g => Assert.True(Drawn(g.GetComponent<SpriteRenderer>().sprite)));
            Do(s, "run 120");
            // Comparing to null is true once the debris object has been destroyed, so all bits
            // must be gone after 120 ticks.
            Assert.All(bits, g => Assert.True(g == null));
        }

        [Fact]
        public void RedInkKillsOnTouch()
        {
            int kills = DebugRedKills;
            // Twenty-five ticks are enough for player 2 to fall from y 8 onto the red line at y 4.
            Pen(Ink.Red, Line + "run 25");
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(Strokes.Single().Killed);
            Assert.Equal(kills + 1, DebugRedKills);
        }

        [Fact]
        public void PurpleInkBouncesAPlayer()
        {
            int bounces = DebugBounces;
            Pen(Ink.Purple, Line + "run 45");
            Assert.Equal(bounces + 1, DebugBounces);
            // After 45 ticks he is above y 12, higher than his y 8 start, so the ink threw him up.
            Assert.True(P(2).IsAlive && P(2).Position.y > (Fix)12);
        }

        [Fact]
        public void PurpleInkBouncesItemsAndRocks()
        {
            int items = DebugItemBounces, rocks = DebugRockBounces;
            Scenario s = Pen(Ink.Purple, "draw 1 6 4 14 4");
            BoplBody grenade = Spawner.Grenade(new Vec2((Fix)9, (Fix)8), Vec2.zero, 2, (Fix)5).GetComponent<BoplBody>();
            BoplBody rock = Spawner.Rock(new Vec2((Fix)12, (Fix)8), Vec2.zero, 2).GetComponent<BoplBody>();
            Do(s, "run 30");
            Assert.Equal(items + 1, DebugItemBounces);
            Assert.Equal(rocks + 1, DebugRockBounces);
            // Both were dropped from y 8 with no speed and now move up, faster than 15 and 30.
            Assert.True(grenade.velocity.y > (Fix)15 && rock.velocity.y > (Fix)30);
        }

        [Fact]
        public void PurpleInkDeflectsArrowsAndMissiles()
        {
            int deflects = DebugArrowDeflects;
            Scenario s = Pen(Ink.Purple, "draw 1 6 4 14 4");
            // The arrow starts 0.75 above the line at y 4 and the missile 0.75 below it, each
            // moving toward it at 20.
            Arrow arrow = Spawner.Arrow(new Vec2((Fix)10, (Fix)4.75), new Vec2(Fix.Zero, (Fix)(-20)), 2);
            Missile missile = Spawner.Missile(new Vec2((Fix)6, (Fix)3.25), new Vec2(Fix.Zero, (Fix)20), 2);
            Do(s, "run 1");
            // At least two deflections, one for each projectile, must happen in the single tick.
            Assert.True(deflects + 2 <= DebugArrowDeflects);
            // Not stuck, not exploded: the game's own handling was skipped.
            Assert.True(arrow.IsEnabled() && arrow.GetComponent<BoplBody>().velocity.y >= (Fix)22);
            // Each is thrown back faster than it came, 22 or more against 20, and is still
            // enabled.
            Assert.True(missile.IsEnabled() && missile.GetComponent<BoplBody>().velocity.y <= (Fix)(-22));
        }

        [Fact]
        public void ExpiredInkMeltsDripsAndLeavesPuddles()
        {
            int melts = DebugMelts;
            // The 545 ticks are just past the ink's life, so it is melting at this point.
            Scenario s = Pen(Ink.Blue, "draw 1 6 4 10 4\nrun 545");
            Assert.Equal(State.Melting, Strokes.Single().State);
            Assert.Equal(melts + 1, DebugMelts);
            // Each piece drips once while the ink melts, at a time that follows the stroke's id.
            for (int i = 0; i < 30 && Drops.Count == 0; i++) Do(s, "run 1");
            Assert.NotEmpty(Drops);
            Assert.Contains(Named("MitarelMod_PenDrop"), g => g.GetComponent<SpriteRenderer>().sprite == IceArt.Drop);
            Do(s, "run 90");
            Assert.Empty(Strokes);
            // Where the drops fall follows the stroke's id; one on the floor's flat top, away from its round corners.
            Puddle pu = Puddles.First(p => p.Pos.x > (Fix)2 && p.Pos.x < (Fix)10);
            // The puddle lies on the floor's top at y 1 and keeps the ink's colour.
            Assert.True(pu.Color == Ink.Blue && pu.Pos.y == Fix.One && Drawn(pu.Look.GetComponentsInChildren<SpriteRenderer>()[0].sprite));
            // InkAt finds the puddle at its own spot on the platform with a zero radius, and 20
            // units away finds nothing.
            Assert.Same(pu, InkAt(pu.Platform, pu.Pos, Fix.Zero));
            Assert.Null(InkAt(pu.Platform, pu.Pos + new Vec2((Fix)20, Fix.Zero), Fix.Zero));
            Do(s, "run 900");
            Assert.Empty(Puddles);
        }

        [Fact]
        public void LaserBeamsCutInkBeingDrawnAndSetFinishedInkAndPuddlesAlight()
        {
            // The laser at x 0 comes down through the line while it is still being drawn and cuts
            // one of its segments.
            Scenario s = Pen(Ink.Blue, "hold 1 ability1\nstick 1 1 0\nrun 30\nspawn laser 0 10 0 -1 2 0.1\nrun 1");
            Stroke drawing = Strokes.Single();
            Assert.Equal(State.Drawing, drawing.State);
            Assert.Single(drawing.Segs, g => g.Erased);
            Do(s, "release 1 ability1\nstick 1 none\nrun 10");
            // The floor is the platform whose x is above zero; the box at x -3 is skipped.
            StickyRoundedRectangle floor = Object.FindObjectsOfType<StickyRoundedRectangle>(false)
                .First(r => r.name == "Platform" && r.GetComponent<FixTransform>().position.x > Fix.Zero);
            Puddle pu = AddPuddle(floor, new Vec2((Fix)10.5, Fix.One), Ink.Green);
            // One laser hits the finished line at x 3 and the other hits the puddle at x 10.5.
            Do(s, "spawn laser 3 10 0 -1 2 0.1\nspawn laser 10.5 10 0 -1 2 0.1\nrun 1");
            Assert.Contains(Strokes, x => x.Burning && x.State == State.Solid);
            // A burnt puddle is removed at once, while the stroke stays solid and burns.
            Assert.DoesNotContain(pu, Puddles);
        }

        [Fact]
        public void BurningInkCharsAndMeltsButABombExplodesAtOnce()
        {
            Scenario s = Pen(Ink.Blue, "draw 1 6 4 10 4\nspawn laser 6 10 0 -1 2 0.1\nrun 1");
            Stroke st = Strokes.Single();
            Assert.True(st.Burning);
            Assert.True(Traverse.Create(st.Look).Field<bool>("charred").Value);
            // Burning ink is still solid 50 ticks after catching fire and melting 5 ticks later.
            Do(s, "run 50");
            Assert.Equal(State.Solid, st.State);
            Do(s, "run 5");
            Assert.Equal(State.Melting, st.State);
            // A red ring with a red fuse inside it is a bomb; set alight, it goes off on the next step.
            int bombs = DebugBombs;
            // Seventeen points, at steps of pi/8 round (4, 8) with radius 2.5, close a ring: i =
            // 16 comes back to the first point (4, 10.5).
            string ring = string.Join(" ", Enumerable.Range(0, 17).Select(i => $"{4 + 2.5 * System.Math.Sin(i * System.Math.PI / 8):0.00} {8 + 2.5 * System.Math.Cos(i * System.Math.PI / 8):0.00}"));
            // After the ring, the cursor is moved left for six ticks and a short red stroke is
            // drawn inside it as the fuse.
            s = Pen(Ink.Red, "stick 1 7 6\nrun 15\nstick 1 none\ndraw 1 " + ring + "\nstick 1 -1 0\nrun 6\nstick 1 none\ndraw 1 6.8 8");
            Assert.Equal(Special.Bomb, Strokes.Single().Special);
            // The laser at x 4 from y 12 hits the top of the ring, and the bomb is gone two ticks
            // later.
            Do(s, "spawn laser 4 12 0 -1 2 0.1\nrun 2");
            Assert.Empty(Strokes);
            Assert.Equal(bombs + 1, DebugBombs);
        }

        [Fact]
        public void RayGunShotsAreAbsorbedByInkAndABoltHitBurnsIt()
        {
            int absorbed = DebugAbsorbed, bolts = DebugBoltErases;
            Pen(Ink.Blue, "draw 1 6 4 10 4");
            // The shot comes down at x 6 and meets the line at its left end.
            RaycastInformation hit = Spawner.RayShot("scale", new Vec2((Fix)6, (Fix)10), new Vec2(Fix.Zero, -Fix.One), 2);
            Seg seg = SegmentFor(hit.pp.instanceId);
            Assert.Equal(absorbed + 1, DebugAbsorbed);
            // The ink absorbs the scale shot, so the segment's hitbox keeps scale one.
            Assert.Equal(Fix.One, seg.Body.hitbox.Scale);
            Assert.True(BoltHits(hit));
            Assert.Equal(bolts + 1, DebugBoltErases);
            // A bolt hit erases the segment and starts the stroke melting.
            Assert.True(seg.Erased && seg.Stroke.State == State.Melting);
        }
    }
}
