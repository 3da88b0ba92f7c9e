/*
 * Checks the specials of green, red and purple ink one at a time. Each is drawn above player 1
 * through the local Draw wrapper, with players, platforms or items added in setup or in the after
 * script. The results are read from Rise counters, statuses, strokes and positions. Tests that act
 * partway through, such as a held jump or a later run, keep the Scenario and continue with Exec.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;
using static Tests.TestWorld;

namespace Tests
{
    // Specials drawn with the pen by player 1, and what they do to the players and objects around.
    public class SpecialTests
    {
        // Player 1 stands at (0, 1.7), casts the pen with the ink, aims the cursor (by default 3.6 up, to (0, 7.7)) and
        // draws the shape from there; then `after` runs.
        private static Scenario Draw(Ink ink, string shape, string setup, string after, string aim = "0 1 9")
        {
            // Player 1 is always placed at x 0, so every setup coordinate here is measured from
            // him.
            Scenario s = TestWorld.Draw(0, ink, aim, setup, shape);
            Do(s, after);
            return s;
        }

        /// <summary>
        /// True while any stroke still carries the special. Tests use its falseness to show that a
        /// spent special's stroke was removed.
        /// </summary>
        private static bool Any(Special special) => PenManager.Strokes.Any(st => st.Special == special);

        [Fact]
        public void TornadoLiftsSpinsAndFlingsAPlayerAndFlingsTheGrenadeItCaught()
        {
            Scenario s = Draw(Ink.Green, Shapes.Spiral, "", "player 2 3 12 2 pad\nspawn grenade -3 9 0 0 -1 10\nrun 100");
            Assert.Equal(1, Rise("DebugTornadoes"));
            Assert.True(Rise("DebugTornadoLifts") >= 1 && Rise("DebugPushes") >= 1);
            // Exactly one grenade may be caught. The fling is only checked after 250 more steps,
            // and the tornado's stroke must be gone by then.
            Assert.Equal(1, Rise("DebugTornadoCatches"));
            s.Exec("run 250");
            Assert.Equal(1, Rise("DebugTornadoFlings"));
            Assert.False(Any(Special.Tornado));
        }

        [Fact]
        public void BowlingBallRollsIntoAPlayerAndStrikesHimAway()
        {
            Draw(Ink.Green, Shapes.Circle, "player 2 9 3 2 pad", "run 70");
            Assert.Equal(1, Rise("DebugBowlings"));
            Assert.Equal(1, Rise("DebugStrikes"));
            Assert.True(P(2).Position.x > (Fix)12);
        }

        [Fact]
        public void FireTurretOrbitsFourFireballsAndShootsOneAtTheEnemy()
        {
            Draw(Ink.Red, Shapes.Infinity, "player 2 12 3 2 pad", "run 100");
            // Single requires that exactly one turret stroke exists.
            PenManager.Stroke turret = PenManager.Strokes.Single(st => st.Special == Special.FireTurret);
            // Four fireballs orbit and one was fired, so 4 - 1 = 3 must still be orbiting.
            Assert.Equal(3, PenManager.TurretOrbiting(turret));
            // At least one fireball must draw every one of its sprite renderers with the glow
            // sprite.
            Assert.Contains(Named("MitarelMod_PenFireball"), g => g.GetComponentsInChildren<SpriteRenderer>().All(r => r.sprite == IceArt.Glow));
            Assert.Equal(1, Rise("DebugTurretShots"));
            Assert.Equal(1, Rise("DebugFireKills"));
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
        }

        [Fact]
        public void SpikeBallGrowsFallsAndKillsThePlayerBelow()
        {
            // A low wall stops player 1 while the stick takes his cursor 10 to the right.
            Draw(Ink.Red, Shapes.Star, "platform 1.8 1.6 0.3 0.6\nplayer 2 9 3 2 pad", "run 40", "1 0 25 0 1 9");
            PenManager.Stroke ball = PenManager.Strokes.Single(st => st.Special == Special.SpikeBall);
            // The ball's segments must span more than 6 in x. That shows it grew well beyond the
            // drawn star before falling.
            Assert.True(ball.Segs.Max(g => (double)g.WA.x) - ball.Segs.Min(g => (double)g.WA.x) > 6);
            Assert.Equal(1, Rise("DebugSpikeBalls"));
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void RedArrowFliesKillsAndShatters()
        {
            Draw(Ink.Red, Shapes.Arrow, "platform 16 6 2 0.5\nplayer 2 16 8 2 pad", "run 40");
            Assert.Equal(1, Rise("DebugRedArrows"));
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
            // After the kill, every remaining stroke must be melting.
            Assert.All(PenManager.Strokes, st => Assert.Equal(PenManager.State.Melting, st.State));
        }

        [Fact]
        public void LightningStrikesThePlayerBelowItsEndAndLeavesARedPuddle()
        {
            Draw(Ink.Red, Shapes.Zigzag, "player 2 8 3 2 pad\nplayer 3 -8 3 2 pad", "run 40");
            Assert.Equal(1, Rise("DebugLightningKills"));
            // The bolt's line needs at least three points, so it is drawn bent rather than as a
            // single straight segment.
            Assert.Contains(Named("MitarelMod_PenBoltLine"), g => g.GetComponent<LineRenderer>().positionCount >= 3);
            Assert.False(P(2).IsAlive);
            Assert.True(P(3).IsAlive);
            Assert.Contains(PenManager.Puddles, pu => pu.Color == Ink.Red);
            Assert.False(Any(Special.Lightning));
        }

        [Fact]
        public void VortexPullsAGroundedPlayerInAndKillsHimInItsCore()
        {
            // Player 2 stands on a small platform beside the vortex. Player 3 at x -14 is out of
            // its reach and must survive.
            Draw(Ink.Red, Shapes.Spiral, "platform 3.5 4 1 0.5\nplayer 2 3.5 6 2 pad\nplayer 3 -14 3 2 pad", "run 60");
            Assert.Equal(1, Rise("DebugVortexPulls"));
            Assert.Equal(1, Rise("DebugVortexKills"));
            Assert.False(P(2).IsAlive);
            Assert.True(P(3).IsAlive);
        }

        [Fact]
        public void CoasterCarriesAPlayerUntilHeJumpsAndCarriesAGrenade()
        {
            Scenario s = Draw(Ink.Purple, Shapes.Infinity, "", "player 2 -3 12 2 pad\nspawn grenade -5 12 0 0 -1 10\nrun 30");
            Assert.Equal(1, Rise("DebugCoasterRides"));
            Assert.Equal(1, Rise("DebugCoasterItems"));
            // The jump is held across two steps while riding, and exactly one launch must follow.
            s.Exec("hold 2 jump");
            s.Exec("run 2");
            Assert.Equal(1, Rise("DebugCoasterLaunches"));
            // The launch speed must round to 66.0 at one decimal place.
            Assert.Equal(66.0, (double)Vec2.Magnitude(PenManager.DebugLastLaunch), 1);
            s.Exec("run 200");
            // The grenade carried by the coaster is only thrown off later, within 200 more steps.
            Assert.Equal(1, Rise("DebugCoasterItemLaunches"));
        }

        [Fact]
        public void PowerStarPowersTheFirstPlayerToTouchItAndIsGone()
        {
            Draw(Ink.Purple, Shapes.Star, "", "player 2 0.5 14 2 pad\nrun 40");
            Assert.Equal(1, Rise("DebugPowerStars"));
            Assert.Equal(1, Rise("DebugPowerUps"));
            Assert.True(PenManager.IsPowered(2));
            // Once eaten, the star's stroke is removed.
            Assert.False(Any(Special.PowerStar));
        }

        [Fact]
        public void SuperSpringThrowsAPlayerAndARockHigh()
        {
            // The rock is spawned above the spring 40 steps after player 2, moving down at 5, so
            // it bounces after the player's own bounce.
            Draw(Ink.Purple, Shapes.Zigzag, "", "player 2 4 12 2 pad\nrun 40\nspawn rock 2.6 12 0 -5\nrun 30");
            Assert.Equal(1, Rise("DebugSuperBounces"));
            Assert.True(P(2).Position.y > (Fix)30);
            Assert.Equal(1, Rise("DebugRockBounces"));
            Assert.True(Vec2.Magnitude(PenManager.DebugLastItemBounce) >= (Fix)56);
        }

        [Fact]
        public void HypnoHypnotisesPlayersNearIt()
        {
            Draw(Ink.Purple, Shapes.Spiral, "platform 3.5 4 1 0.5\nplayer 2 3.5 6 2 pad\nplayer 3 -14 3 2 pad", "run 10");
            Assert.Equal(1, Rise("DebugHypnos"));
            Assert.True(PenManager.IsHypnotized(2));
            Assert.False(PenManager.IsHypnotized(3));
        }

        [Fact]
        public void BouncyBallFliesAtTheNearestPlayerAndKnocksHimAway()
        {
            Draw(Ink.Purple, Shapes.Circle, "player 2 6 3 2 pad", "run 60");
            Assert.Equal(1, Rise("DebugBouncyBalls"));
            Assert.Equal(1, Rise("DebugBallHits"));
            Assert.True(P(2).Position.x > (Fix)8);
            // After hitting player 2 the ball's combined body must still move at 11 or faster.
            Assert.True(Vec2.Magnitude(PenManager.Composite(PenManager.Strokes[0]).combinedBody.velocity) >= (Fix)11);
        }

        [Fact]
        public void LauncherFiresAPlayerAndAMissileAlongItsArrow()
        {
            Draw(Ink.Purple, Shapes.Arrow, "", "player 2 2.5 12 2 pad\nrun 40\nspawn missile 2.5 12 0 -20\nrun 20");
            Assert.Equal(1, Rise("DebugLaunches"));
            Assert.True(P(2).Position.x > (Fix)12);
            // The missile's bounce must round to 52.0 in speed, with x above 20, so most of it
            // follows the arrow's direction to the right.
            Assert.Equal(52.0, (double)Vec2.Magnitude(PenManager.DebugLastItemBounce), 1);
            Assert.True(PenManager.DebugLastItemBounce.x > (Fix)20);
        }
    }
}
