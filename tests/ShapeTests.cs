using System;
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
    // Job D0 (recognising a drawn shape) and the specials D1-D12, drawn with the pen's stick by player 1.
    public class ShapeTests
    {
        // The shapes as a player draws them: x y offsets from the cursor.
        private const string Circle = "0 0 -0.1 0.62 -0.38 1.18 -0.82 1.62 -1.38 1.9 -2 2 -2.62 1.9 -3.18 1.62 -3.62 1.18 -3.9 0.62 -4 0 -3.9 -0.62 -3.62 -1.18 -3.18 -1.62 -2.62 -1.9 -2 -2 -1.38 -1.9 -0.82 -1.62 -0.38 -1.18 -0.1 -0.62 0 0";
        private const string Star = "0 0 -1.47 -4.52 2.38 -1.73 -2.38 -1.73 1.47 -4.52 0 0";
        // A traced outline; the pen's lag rounds one of its tips off.
        private const string OutlineStar = "0 0 -0.47 -1.35 -1.9 -1.38 -0.76 -2.25 -1.18 -3.62 0 -2.8 1.18 -3.62 0.76 -2.25 1.9 -1.38 0.47 -1.35 0 0";
        private const string Spiral = "0 0 0.01 0.18 -0.09 0.37 -0.3 0.48 -0.57 0.47 -0.82 0.3 -0.97 0 -0.93 -0.36 -0.69 -0.68 -0.3 -0.85 0.16 -0.79 0.54 -0.49 0.73 0 0.65 0.55 0.28 1 -0.3 1.22 -0.94 1.11 -1.46 0.67 -1.7 0 -1.57 -0.73 -1.06 -1.32 -0.3 -1.58 0.52 -1.42 1.18 -0.85 1.47 0 1.28 0.91 0.64 1.64 -0.3 1.95 -1.31 1.74 -2.09 1.04 -2.43 0 -2.2 -1.1 -1.43 -1.95 -0.3 -2.32 0.89 -2.06 1.81 -1.22 2.2 0";
        // Two and a half turns end across from the start, near enough to count as closed.
        private const string HalfTurnSpiral = "0 0 0.02 0.19 -0.08 0.39 -0.3 0.52 -0.6 0.51 -0.88 0.33 -1.04 0 -1 -0.41 -0.74 -0.77 -0.3 -0.96 0.22 -0.89 0.66 -0.55 0.88 0 0.79 0.63 0.36 1.15 -0.3 1.4 -1.04 1.28 -1.64 0.77 -1.92 0 -1.77 -0.85 -1.18 -1.53 -0.3 -1.84 0.66 -1.66 1.42 -0.99 1.76 0 1.55 1.07 0.8 1.91 -0.3 2.28 -1.48 2.04 -2.4 1.21 -2.8 0";
        private const string Zigzag = "0 0 1.3 2 2.6 0 3.9 2 5.2 0 6.5 2 7.8 0";
        private const string Infinity = "0 0 -0.28 0.7 -0.92 1.04 -1.59 1 -2.14 0.74 -2.6 0.39 -3 0 -3.4 -0.39 -3.86 -0.74 -4.41 -1 -5.08 -1.04 -5.72 -0.7 -6 0 -5.72 0.7 -5.08 1.04 -4.41 1 -3.86 0.74 -3.4 0.39 -3 0 -2.6 -0.39 -2.14 -0.74 -1.59 -1 -0.92 -1.04 -0.28 -0.7 0 0";
        private const string Arrow = "0 0 5 0 3.6 1.3 5 0 3.6 -1.3";
        private const string Triangle = "0 0 0 -1.1 3.2 0 0 1.1 0 0";
        private const string Line = "0 0 6 0";

        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private Dictionary<string, int> before;

        // Player 1 stands at (x, 1.7) on a wide floor after `setup`, casts the pen, cycles to the ink (the pen remembers
        // the last one), moves the cursor by `aim` ("stick x, stick y, ticks" at 0.4 a tick, from 2.4 above the player)
        // and draws each shape from where the cursor is then.
        private Scenario Draw(int x, Ink ink, string aim, string setup, params string[] shapes)
        {
            before = typeof(PenManager).GetFields(Statics).Where(f => f.FieldType == typeof(int)).ToDictionary(f => f.Name, f => (int)f.GetValue(null));
            string[] a = aim.Split(' ');
            Scenario s = Scenario.Run($"level water -10\nplatform 0 0 20 1\nplayer 1 {x} 3 1 pad pen\n{setup}\nrun 20\nhold 1 ability1\nrun 1\n"
                + $"release 1 ability1\nrun 1\nstick 1 {a[0]} {a[1]}\nrun {a[2]}\nstick 1 none");
            while (PenManager.FindSession(1).Color != ink) Exec(s, "hold 1 ability2\nrun 1\nrelease 1 ability2\nrun 1");
            foreach (string shape in shapes)
            {
                Vec2 c = PenManager.FindSession(1).Cursor;
                s.Exec("draw 1 " + string.Join(" ", shape.Split(' ').Select((v, i) =>
                    (double.Parse(v, CultureInfo.InvariantCulture) + (double)(i % 2 == 0 ? c.x : c.y)).ToString(CultureInfo.InvariantCulture))));
            }
            return s;
        }

        private static void Exec(Scenario s, string lines)
        {
            foreach (string line in lines.Split('\n')) s.Exec(line);
        }

        // How much a PenManager.Debug* counter rose since Draw began.
        private int Rise(string counter) => (int)typeof(PenManager).GetField(counter, Statics).GetValue(null) - before[counter];

        private static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        private static Special Only => PenManager.Strokes.Single().Special;

        [Theory]
        [InlineData(Circle, 0, "Circle", "Bubble")]
        [InlineData(Star, 0, "Star", "Snowflake")]
        [InlineData(OutlineStar, 0, "Star", "Snowflake")]
        [InlineData(Spiral, 0, "Spiral", "Portal")]
        [InlineData(HalfTurnSpiral, 1, "Spiral", "Tornado")]
        [InlineData(Zigzag, 2, "Zigzag", "Lightning")]
        [InlineData(Infinity, 3, "Infinity", "Coaster")]
        [InlineData(Arrow, 0, "Arrow", "Lift")]
        [InlineData(Triangle, 1, "Triangle", "Plane")]
        [InlineData(Line, 0, "None", "None")]
        public void D0_APlainlyDrawnShapeIsRecognisedAndALineIsNot(string shape, int ink, string kind, string special)
        {
            Draw(-6, (Ink)ink, "0 1 15", "", shape);
            Assert.Equal(kind, PenManager.DebugLastShape.Kind.ToString());
            Assert.Equal(special, Only.ToString());
        }

        [Fact]
        public void D1_ARedShapeWithAFuseExplodesKillingNearPlayersAndPushingFartherOnes()
        {
            Scenario s = Draw(4, Ink.Red, "-9.5 2.1 24", "player 2 -7.5 3 2 pad\nplayer 3 -17 3 3 pad", Circle, "0 0 -3.5 0");
            Assert.Equal(Special.Bomb, Only);
            Exec(s, "run 100");
            Assert.Equal(1, Rise("DebugBombs"));
            Assert.Equal(1, Rise("DebugBombKills"));
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(P(3).IsAlive && P(3).Position.x < (Fix)(-17) && Rise("DebugPushes") >= 1);
            Assert.Empty(PenManager.Strokes);
            Assert.NotEmpty(PenManager.Drops);
        }

        [Fact]
        public void D2_ABlueArrowBecomesALiftThatCarriesAPlayerAlongAndBack()
        {
            Scenario s = Draw(-12, Ink.Blue, "4 1.9 11", "", Arrow);
            Exec(s, "player 2 -6 8 2 pad\nrun 200");
            Assert.Equal(1, Rise("DebugLifts"));
            Fix far = P(2).Position.x;
            Assert.True(far > (Fix)6 && P(2).Position.y > (Fix)6);
            Exec(s, "run 200");
            Assert.True(P(2).Position.x < far - (Fix)6);
        }

        [Fact]
        public void D3_ABlueCircleBecomesABubbleThatCarriesAPlayerUpAndPops()
        {
            Scenario s = Draw(-6, Ink.Blue, "8 1.9 21", "platform 0 5 0.6 0.2 0.1\nplayer 2 0 7 2 pad", Circle);
            Assert.Equal(1, Rise("DebugCaptures"));
            Exec(s, "run 60");
            Assert.True(P(2).Position.y > (Fix)8);
            Exec(s, "run 200");
            Assert.Equal(1, Rise("DebugPops"));
            Assert.Empty(PenManager.Strokes);
        }

        [Fact]
        public void D4_ABlueSpiralBecomesAPortalThatTeleportsAPlayerFarAway()
        {
            Scenario s = Draw(-6, Ink.Blue, "4 2.9 12", "", Spiral);
            Vec2 door = PenManager.Strokes.Single().SpecialCenter;
            Exec(s, FormattableString.Invariant($"player 2 {(double)door.x} {(double)door.y} 2 pad\nrun 3"));
            Assert.Equal(1, Rise("DebugTeleports"));
            Assert.True(Vec2.Distance(P(2).Position, door) > (Fix)12);
        }

        [Fact]
        public void D5_ABlueZigzagBecomesAWaveThatShovesAPlayerAlong()
        {
            Scenario s = Draw(-12, Ink.Blue, "6 -1.7 16", "player 2 8 3 2 pad", Zigzag);
            Exec(s, "run 30");
            Assert.Equal(1, Rise("DebugWaves"));
            Assert.True(Rise("DebugWavePushes") >= 1 && P(2).Position.x > (Fix)8.2);
            Exec(s, "run 150");
            Assert.Empty(PenManager.Strokes);
        }

        [Fact]
        public void D6_ABlueStarBecomesASnowflakeThatDriftsToAPlayerAndFreezesThem()
        {
            Scenario s = Draw(-12, Ink.Blue, "8 4.9 23", "player 2 4 3 2 pad", Star);
            Exec(s, "run 240");
            Assert.Equal(1, Rise("DebugSnowflakes"));
            Assert.Equal(1, Rise("DebugFreezes"));
            Assert.True(PenManager.Statuses.Single(st => st.PlayerId == 2).Frozen > Fix.Zero);
        }

        [Fact]
        public void D7_ABlueInfinityBecomesABlizzardThatDragsItemsAndChillsAndThenFreezesAPlayerNearIt()
        {
            Scenario s = Draw(-12, Ink.Blue, "19 0.3 48", "player 2 2.2 3 2 pad", Infinity);
            Assert.Equal(1, Rise("DebugBlizzardChills"));
            Exec(s, "spawn rock -1 4.4 14 3\nrun 12");
            Assert.True(UnityEngine.Object.FindObjectsOfType<BoplBody>(false).Single(b => b.name == "Rock").velocity.x < (Fix)8);
            Exec(s, "run 108");
            Assert.Equal(1, Rise("DebugBlizzardFreezes"));
            Assert.True(PenManager.Statuses.Single(st => st.PlayerId == 2).Frozen > Fix.Zero);
        }

        [Fact]
        public void D8_AGreenArrowFliesAndRamsAPlayer()
        {
            Scenario s = Draw(-14, Ink.Green, "6 -0.7 15", "player 2 6 3 2 pad", Arrow);
            Exec(s, "run 30");
            Assert.Equal(1, Rise("DebugArrows"));
            Assert.True(Rise("DebugPushes") >= 1 && P(2).Position.x > (Fix)8);
        }

        [Fact]
        public void D9_AGreenTriangleGlidesAsAPlaneKnocksOnePlayerAndCrumples()
        {
            Scenario s = Draw(-14, Ink.Green, "7 -0.5 18", "player 2 4 3 2 pad", Triangle);
            Exec(s, "run 60");
            Assert.Equal(1, Rise("DebugPlanes"));
            Assert.Equal(1, Rise("DebugPushes"));
            Assert.Equal(1, Rise("DebugCrumples"));
            Assert.True(P(2).Position.x > (Fix)5);
        }

        [Fact]
        public void D10_AGreenInfinityFliesOutAsABoomerangHitsAPlayerAndComesBack()
        {
            Scenario s = Draw(-14, Ink.Green, "14 -0.5 35", "player 2 8 3 2 pad", Infinity);
            Exec(s, "run 40");
            Assert.Equal(1, Rise("DebugBoomerangs"));
            Assert.Equal(1, Rise("DebugBoomerangHits"));
            Exec(s, "run 120");
            Assert.Equal(1, Rise("DebugBoomerangReturns"));
        }

        [Fact]
        public void D11_AGreenStarIsThrownAtTheEnemyAsAShurikenAndKillsThem()
        {
            Scenario s = Draw(-4, Ink.Green, "8 4.7 23", "player 2 4 3 2 pad", Star);
            Exec(s, "run 60");
            Assert.Equal(1, Rise("DebugShurikenKills"));
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void D12_AGreenZigzagCrawlsAsASnakeLungesAndBitesAPlayer()
        {
            // Short enough that its middle comes within lunging range before its head bites.
            Scenario s = Draw(-14, Ink.Green, "6 -0.1 15", "player 2 8 3 2 pad", "0 0 1 1.5 2 0 3 1.5 4 0 5 1.5 6 0");
            Exec(s, "run 120");
            Assert.Equal(1, Rise("DebugSnakes"));
            Assert.True(Rise("DebugSnakeLunges") >= 1 && Rise("DebugSnakeBites") >= 1);
            Assert.True(P(2).Position.x > (Fix)9);
        }
    }
}
