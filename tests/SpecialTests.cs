using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.MagicPen;
using Xunit;

namespace Tests
{
    // Jobs D13-D25: specials drawn with the pen by player 1, and what they do to the players and objects around.
    public class SpecialTests
    {
        // The shapes as a player draws them: x y offsets from the cursor.
        private const string Circle = "0 0 -0.1 0.62 -0.38 1.18 -0.82 1.62 -1.38 1.9 -2 2 -2.62 1.9 -3.18 1.62 -3.62 1.18 -3.9 0.62 -4 0 -3.9 -0.62 -3.62 -1.18 -3.18 -1.62 -2.62 -1.9 -2 -2 -1.38 -1.9 -0.82 -1.62 -0.38 -1.18 -0.1 -0.62 0 0";
        private const string Star = "0 0 -1.47 -4.52 2.38 -1.73 -2.38 -1.73 1.47 -4.52 0 0";
        private const string Spiral = "0 0 0.01 0.18 -0.09 0.37 -0.3 0.48 -0.57 0.47 -0.82 0.3 -0.97 0 -0.93 -0.36 -0.69 -0.68 -0.3 -0.85 0.16 -0.79 0.54 -0.49 0.73 0 0.65 0.55 0.28 1 -0.3 1.22 -0.94 1.11 -1.46 0.67 -1.7 0 -1.57 -0.73 -1.06 -1.32 -0.3 -1.58 0.52 -1.42 1.18 -0.85 1.47 0 1.28 0.91 0.64 1.64 -0.3 1.95 -1.31 1.74 -2.09 1.04 -2.43 0 -2.2 -1.1 -1.43 -1.95 -0.3 -2.32 0.89 -2.06 1.81 -1.22 2.2 0";
        private const string Zigzag = "0 0 1.3 2 2.6 0 3.9 2 5.2 0 6.5 2 7.8 0";
        private const string Infinity = "0 0 -0.28 0.7 -0.92 1.04 -1.59 1 -2.14 0.74 -2.6 0.39 -3 0 -3.4 -0.39 -3.86 -0.74 -4.41 -1 -5.08 -1.04 -5.72 -0.7 -6 0 -5.72 0.7 -5.08 1.04 -4.41 1 -3.86 0.74 -3.4 0.39 -3 0 -2.6 -0.39 -2.14 -0.74 -1.59 -1 -0.92 -1.04 -0.28 -0.7 0 0";
        private const string Arrow = "0 0 5 0 3.6 1.3 5 0 3.6 -1.3";

        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private Dictionary<string, int> before;

        // Player 1 stands at (0, 1.7) on a wide floor, casts the pen, aims the cursor (by default 3.6 up, to
        // (0, 7.7)), cycles to the ink (the pen remembers the last one) and draws the shape from there; then `after` runs.
        private Scenario Draw(Ink ink, string shape, string setup, string after, string aim = "0 1\nrun 9")
        {
            before = typeof(PenManager).GetFields(Statics).Where(f => f.FieldType == typeof(int)).ToDictionary(f => f.Name, f => (int)f.GetValue(null));
            Scenario s = Scenario.Run($"level water -10\nplatform 0 0 20 1\nplayer 1 0 3 1 pad pen\n{setup}\nrun 20\n"
                + $"hold 1 ability1\nrun 1\nrelease 1 ability1\nrun 1\nstick 1 {aim}\nstick 1 none");
            while (PenManager.FindSession(1).Color != ink) foreach (string line in "hold 1 ability2,run 1,release 1 ability2,run 1".Split(',')) s.Exec(line);
            Vec2 c = PenManager.FindSession(1).Cursor;
            s.Exec("draw 1 " + string.Join(" ", shape.Split(' ').Select((v, i) =>
                (double.Parse(v, CultureInfo.InvariantCulture) + (double)(i % 2 == 0 ? c.x : c.y)).ToString(CultureInfo.InvariantCulture))));
            foreach (string line in after.Split('\n')) s.Exec(line);
            return s;
        }

        // How much a PenManager.Debug* counter rose since Draw began.
        private int Rise(string counter) => (int)typeof(PenManager).GetField(counter, Statics).GetValue(null) - before[counter];

        private static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        private static bool Any(Special special) => PenManager.Strokes.Any(st => st.Special == special);

        [Fact]
        public void D13_TornadoLiftsSpinsAndFlingsAPlayerAndFlingsTheGrenadeItCaught()
        {
            Scenario s = Draw(Ink.Green, Spiral, "", "player 2 3 12 2 pad\nspawn grenade -3 9 0 0 -1 10\nrun 100");
            Assert.Equal(1, Rise("DebugTornadoes"));
            Assert.True(Rise("DebugTornadoLifts") >= 1 && Rise("DebugPushes") >= 1);
            Assert.Equal(1, Rise("DebugTornadoCatches"));
            s.Exec("run 250");
            Assert.Equal(1, Rise("DebugTornadoFlings"));
            Assert.False(Any(Special.Tornado));
        }

        [Fact]
        public void D14_BowlingBallRollsIntoAPlayerAndStrikesHimAway()
        {
            Draw(Ink.Green, Circle, "player 2 9 3 2 pad", "run 70");
            Assert.Equal(1, Rise("DebugBowlings"));
            Assert.Equal(1, Rise("DebugStrikes"));
            Assert.True(P(2).Position.x > (Fix)12);
        }

        [Fact]
        public void D15_FireTurretOrbitsFourFireballsAndShootsOneAtTheEnemy()
        {
            Draw(Ink.Red, Infinity, "player 2 12 3 2 pad", "run 100");
            PenManager.Stroke turret = PenManager.Strokes.Single(st => st.Special == Special.FireTurret);
            Assert.Equal(3, PenManager.TurretOrbiting(turret));
            Assert.Equal(1, Rise("DebugTurretShots"));
            Assert.Equal(1, Rise("DebugFireKills"));
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
        }

        [Fact]
        public void D16_SpikeBallGrowsFallsAndKillsThePlayerBelow()
        {
            // A low wall stops player 1 while the stick takes his cursor 10 to the right.
            Draw(Ink.Red, Star, "platform 1.8 1.6 0.3 0.6\nplayer 2 9 3 2 pad", "run 40", "1 0\nrun 25\nstick 1 0 1\nrun 9");
            PenManager.Stroke ball = PenManager.Strokes.Single(st => st.Special == Special.SpikeBall);
            Assert.True(ball.Segs.Max(g => (double)g.WA.x) - ball.Segs.Min(g => (double)g.WA.x) > 6);
            Assert.Equal(1, Rise("DebugSpikeBalls"));
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void D17_RedArrowFliesKillsAndShatters()
        {
            Draw(Ink.Red, Arrow, "platform 16 6 2 0.5\nplayer 2 16 8 2 pad", "run 40");
            Assert.Equal(1, Rise("DebugRedArrows"));
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
            Assert.All(PenManager.Strokes, st => Assert.Equal(PenManager.State.Melting, st.State));
        }

        [Fact]
        public void D18_LightningStrikesThePlayerBelowItsEndAndLeavesARedPuddle()
        {
            Draw(Ink.Red, Zigzag, "player 2 8 3 2 pad\nplayer 3 -8 3 2 pad", "run 40");
            Assert.Equal(1, Rise("DebugLightningKills"));
            Assert.False(P(2).IsAlive);
            Assert.True(P(3).IsAlive);
            Assert.Contains(PenManager.Puddles, pu => pu.Color == Ink.Red);
            Assert.False(Any(Special.Lightning));
        }

        [Fact]
        public void D19_VortexPullsAGroundedPlayerInAndKillsHimInItsCore()
        {
            Draw(Ink.Red, Spiral, "platform 3.5 4 1 0.5\nplayer 2 3.5 6 2 pad\nplayer 3 -14 3 2 pad", "run 60");
            Assert.Equal(1, Rise("DebugVortexPulls"));
            Assert.Equal(1, Rise("DebugVortexKills"));
            Assert.False(P(2).IsAlive);
            Assert.True(P(3).IsAlive);
        }

        [Fact]
        public void D20_CoasterCarriesAPlayerUntilHeJumpsAndCarriesAGrenade()
        {
            Scenario s = Draw(Ink.Purple, Infinity, "", "player 2 -3 12 2 pad\nspawn grenade -5 12 0 0 -1 10\nrun 30");
            Assert.Equal(1, Rise("DebugCoasterRides"));
            Assert.Equal(1, Rise("DebugCoasterItems"));
            s.Exec("hold 2 jump");
            s.Exec("run 2");
            Assert.Equal(1, Rise("DebugCoasterLaunches"));
            Assert.Equal(66.0, (double)Vec2.Magnitude(PenManager.DebugLastLaunch), 1);
            s.Exec("run 200");
            Assert.Equal(1, Rise("DebugCoasterItemLaunches"));
        }

        [Fact]
        public void D21_PowerStarPowersTheFirstPlayerToTouchItAndIsGone()
        {
            Draw(Ink.Purple, Star, "", "player 2 0.5 14 2 pad\nrun 40");
            Assert.Equal(1, Rise("DebugPowerStars"));
            Assert.Equal(1, Rise("DebugPowerUps"));
            Assert.True(PenManager.IsPowered(2));
            Assert.False(Any(Special.PowerStar));
        }

        [Fact]
        public void D22_SuperSpringThrowsAPlayerAndARockHigh()
        {
            Draw(Ink.Purple, Zigzag, "", "player 2 4 12 2 pad\nrun 40\nspawn rock 2.6 12 0 -5\nrun 30");
            Assert.Equal(1, Rise("DebugSuperBounces"));
            Assert.True(P(2).Position.y > (Fix)30);
            Assert.Equal(1, Rise("DebugRockBounces"));
            Assert.True(Vec2.Magnitude(PenManager.DebugLastItemBounce) >= (Fix)56);
        }

        [Fact]
        public void D23_HypnoHypnotisesPlayersNearIt()
        {
            Draw(Ink.Purple, Spiral, "platform 3.5 4 1 0.5\nplayer 2 3.5 6 2 pad\nplayer 3 -14 3 2 pad", "run 10");
            Assert.Equal(1, Rise("DebugHypnos"));
            Assert.True(PenManager.IsHypnotized(2));
            Assert.False(PenManager.IsHypnotized(3));
        }

        [Fact]
        public void D24_BouncyBallFliesAtTheNearestPlayerAndKnocksHimAway()
        {
            Draw(Ink.Purple, Circle, "player 2 6 3 2 pad", "run 60");
            Assert.Equal(1, Rise("DebugBouncyBalls"));
            Assert.Equal(1, Rise("DebugBallHits"));
            Assert.True(P(2).Position.x > (Fix)8);
            Assert.True(Vec2.Magnitude(PenManager.Composite(PenManager.Strokes[0]).combinedBody.velocity) >= (Fix)11);
        }

        [Fact]
        public void D25_LauncherFiresAPlayerAndAMissileAlongItsArrow()
        {
            Draw(Ink.Purple, Arrow, "", "player 2 2.5 12 2 pad\nrun 40\nspawn missile 2.5 12 0 -20\nrun 20");
            Assert.Equal(1, Rise("DebugLaunches"));
            Assert.True(P(2).Position.x > (Fix)12);
            Assert.Equal(52.0, (double)Vec2.Magnitude(PenManager.DebugLastItemBounce), 1);
            Assert.True(PenManager.DebugLastItemBounce.x > (Fix)20);
        }
    }
}
