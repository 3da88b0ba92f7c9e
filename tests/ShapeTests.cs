/*
 * Checks shape recognition and the special each ink and shape yields, drawing with TestWorld.Draw.
 * Draw takes player 1's x, the ink, the cursor aim, extra setup and one or more point strings. The
 * theory captures console output to compare the printed recognition line with DebugLastShape. The
 * facts judge each special by its effects: Rise counters going up, players carried past marks or
 * killed by player 1, and strokes removed once a special is spent.
 */
using System;
using System.IO;
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;
using static Tests.TestWorld;

namespace Tests
{
    // Recognising a drawn shape, and specials drawn with the pen's stick by player 1.
    public class ShapeTests
    {
        // A star traced as an outline; the pen's lag rounds one of its tips off.
        private const string OutlineStar = "0 0 -0.47 -1.35 -1.9 -1.38 -0.76 -2.25 -1.18 -3.62 0 -2.8 1.18 -3.62 0.76 -2.25 1.9 -1.38 0.47 -1.35 0 0";
        // Two and a half turns end across from the start, near enough to count as closed.
        private const string HalfTurnSpiral = "0 0 0.02 0.19 -0.08 0.39 -0.3 0.52 -0.6 0.51 -0.88 0.33 -1.04 0 -1 -0.41 -0.74 -0.77 -0.3 -0.96 0.22 -0.89 0.66 -0.55 0.88 0 0.79 0.63 0.36 1.15 -0.3 1.4 -1.04 1.28 -1.64 0.77 -1.92 0 -1.77 -0.85 -1.18 -1.53 -0.3 -1.84 0.66 -1.66 1.42 -0.99 1.76 0 1.55 1.07 0.8 1.91 -0.3 2.28 -1.48 2.04 -2.4 1.21 -2.8 0";

        /// <summary>
        /// A closed, thin triangle that points right along x, 3.2 long and 2.2 tall. It is used for
        /// the green plane.
        /// </summary>
        private const string Triangle = "0 0 0 -1.1 3.2 0 0 1.1 0 0";

        /// <summary>
        /// Single throws unless exactly one stroke exists, so every test that reads Only must end
        /// its drawing with one stroke.
        /// </summary>
        private static Special Only => PenManager.Strokes.Single().Special;

        // The plain shapes are recognised in the tests of their specials; these are the other branches.
        [Theory]
        [InlineData(OutlineStar, 0, "Star", "Snowflake")]
        [InlineData(HalfTurnSpiral, 1, "Spiral", "Tornado")]
        [InlineData("0 0 6 0", 0, "None", "None")]
        public void OutlinesAndClosedSpiralsAreRecognisedAndALineIsNot(string shape, int ink, string kind, string special)
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is redirected so the recognition line can be read back. It is
            // restored in finally, so a failing draw cannot leave later tests writing into this
            // log.
            Console.SetOut(log);
            try { Draw(-6, (Ink)ink, "0 1 15", "", shape); }
            finally { Console.SetOut(console); }
            Assert.Equal(kind, PenManager.DebugLastShape.Kind.ToString());
            Assert.Equal(special, Only.ToString());
            // The printed line must carry the ink, the kind and the special in this exact order
            // and wording, up to the opening parenthesis that follows.
            Assert.Contains($"Kalem cizimi: {(Ink)ink} {kind} -> {special} (kapali", log.ToString());
        }
        [Fact]
        public void ARedShapeWithAFuseExplodesKillingNearPlayersAndPushingFartherOnes()
        {
            // Red ink drawn on after the fuse joins the bomb.
            Scenario s = Draw(4, Ink.Red, "-9.5 2.1 24", "player 2 -7.5 3 2 pad\nplayer 3 -13 3 3 pad", Shapes.Circle, "0 0 -3.5 0", "0 0 0 -1.3 2 -1.3");
            Assert.Equal(Special.Bomb, Only);
            // The blast shakes the camera, which comes back to rest where the level put it.
            Transform camera = Camera.main.transform;
            // Steps one at a time, up to 100, until the bomb counter rises, so the camera offset
            // is read while the shake is still going on.
            for (int i = 0; i < 100 && Rise("DebugBombs") == 0; i++) Do(s, "run 1");
            Assert.True(((Vector2)camera.position).magnitude > 0.1f);
            Do(s, "run 30");
            // After 30 more steps the camera must be exactly back at the origin, not merely near
            // it.
            Assert.True((Vector2)camera.position == Vector2.zero);
            Assert.Equal(1, Rise("DebugBombs"));
            Assert.Equal(1, Rise("DebugBombKills"));
            Assert.Equal(1, P(2).KilledBy);
            // Player 3 started at x -13 and must survive, but be pushed further left than where he
            // started.
            Assert.True(P(3).IsAlive && P(3).Position.x < (Fix)(-13) && Rise("DebugPushes") >= 1);
            Assert.Empty(PenManager.Strokes);
            // The exploded stroke is gone, but it leaves drops behind.
            Assert.NotEmpty(PenManager.Drops);
        }

        [Fact]
        public void ABlueArrowBecomesALiftThatCarriesAPlayerAlongAndBack()
        {
            Scenario s = Draw(-12, Ink.Blue, "4 1.9 11", "", Shapes.Arrow);
            // Player 2 is added above the lift only after drawing. After 200 steps he must be past
            // x 6 and above y 6. After 200 more he must have come back more than 6 from that far
            // point.
            Do(s, "player 2 -6 8 2 pad\nrun 200");
            Assert.Equal(1, Rise("DebugLifts"));
            Fix far = P(2).Position.x;
            Assert.True(far > (Fix)6 && P(2).Position.y > (Fix)6);
            Do(s, "run 200");
            Assert.True(P(2).Position.x < far - (Fix)6);
        }

        [Fact]
        public void ABlueCircleBecomesABubbleThatCarriesAPlayerUpAndPops()
        {
            // The small platform at (0, 5) holds player 2 in the bubble's way, so the capture is
            // already counted right after the draw.
            Scenario s = Draw(-6, Ink.Blue, "8 1.9 21", "platform 0 5 0.6 0.2 0.1\nplayer 2 0 7 2 pad", Shapes.Circle);
            Assert.Equal(1, Rise("DebugCaptures"));
            Do(s, "run 60");
            Assert.True(P(2).Position.y > (Fix)8);
            Do(s, "run 200");
            Assert.Equal(1, Rise("DebugPops"));
            Assert.Empty(PenManager.Strokes);
        }

        [Fact]
        public void ABlueSpiralBecomesAPortalThatTeleportsAPlayerFarAway()
        {
            Scenario s = Draw(-6, Ink.Blue, "4 2.9 12", "", Shapes.Spiral);
            Vec2 door = PenManager.Strokes.Single().SpecialCenter;
            // Player 2 is placed exactly on the portal's centre, using invariant formatting so the
            // script parser sees dots as decimal points. Within 3 steps he must be more than 12
            // away.
            Do(s, FormattableString.Invariant($"player 2 {(double)door.x} {(double)door.y} 2 pad\nrun 3"));
            Assert.Equal(1, Rise("DebugTeleports"));
            Assert.True(Vec2.Distance(P(2).Position, door) > (Fix)12);
        }

        [Fact]
        public void ABlueZigzagBecomesAWaveThatShovesAPlayerAlong()
        {
            Scenario s = Draw(-12, Ink.Blue, "6 -1.7 16", "player 2 8 3 2 pad", Shapes.Zigzag);
            Do(s, "run 30");
            Assert.Equal(1, Rise("DebugWaves"));
            // Player 2 started at x 8, so x beyond 8.2 shows the wave moved him right. After 150
            // more steps the wave's stroke must be gone.
            Assert.True(Rise("DebugWavePushes") >= 1 && P(2).Position.x > (Fix)8.2);
            Do(s, "run 150");
            Assert.Empty(PenManager.Strokes);
        }

        [Fact]
        public void ABlueStarBecomesASnowflakeThatDriftsToAPlayerAndFreezesThem()
        {
            Scenario s = Draw(-12, Ink.Blue, "8 4.9 23", "player 2 4 3 2 pad", Shapes.Star);
            Do(s, "run 240");
            Assert.Equal(1, Rise("DebugSnowflakes"));
            Assert.Equal(1, Rise("DebugFreezes"));
            Assert.True(PenManager.Statuses.Single(st => st.PlayerId == 2).Frozen > Fix.Zero);
        }

        [Fact]
        public void ABlueInfinityBecomesABlizzardThatDragsItemsAndChillsAndThenFreezesAPlayerNearIt()
        {
            Scenario s = Draw(-12, Ink.Blue, "19 0.3 48", "player 2 2.2 3 2 pad", Shapes.Infinity);
            Assert.Equal(1, Rise("DebugBlizzardChills"));
            // The rock's x speed must fall below 8 within 12 steps of passing the blizzard.
            Do(s, "spawn rock -1 4.4 14 3\nrun 12");
            // FindObjectsOfType with false searches only active bodies, and Single requires
            // exactly one rock.
            Assert.True(UnityEngine.Object.FindObjectsOfType<BoplBody>(false).Single(b => b.name == "Rock").velocity.x < (Fix)8);
            Do(s, "run 108");
            Assert.Equal(1, Rise("DebugBlizzardFreezes"));
            // The chill is counted at once, and the freeze follows only after another 108 steps
            // near the blizzard.
            Assert.True(PenManager.Statuses.Single(st => st.PlayerId == 2).Frozen > Fix.Zero);
        }

        [Fact]
        public void AGreenArrowFliesAndRamsAPlayer()
        {
            Scenario s = Draw(-14, Ink.Green, "6 -0.7 15", "player 2 6 3 2 pad", Shapes.Arrow);
            Do(s, "run 30");
            Assert.Equal(1, Rise("DebugArrows"));
            Assert.True(Rise("DebugPushes") >= 1 && P(2).Position.x > (Fix)8);
        }

        [Fact]
        public void AGreenTriangleGlidesAsAPlaneKnocksOnePlayerAndCrumples()
        {
            Scenario s = Draw(-14, Ink.Green, "7 -0.5 18", "player 2 4 3 2 pad", Triangle);
            Do(s, "run 60");
            Assert.Equal(1, Rise("DebugPlanes"));
            // The plane must push exactly once, then crumple, leaving player 2 right of x 5.
            Assert.Equal(1, Rise("DebugPushes"));
            Assert.Equal(1, Rise("DebugCrumples"));
            Assert.True(P(2).Position.x > (Fix)5);
        }

        [Fact]
        public void AGreenInfinityFliesOutAsABoomerangHitsAPlayerAndComesBack()
        {
            Scenario s = Draw(-14, Ink.Green, "14 -0.5 35", "player 2 8 3 2 pad", Shapes.Infinity);
            Do(s, "run 40");
            Assert.Equal(1, Rise("DebugBoomerangs"));
            Assert.Equal(1, Rise("DebugBoomerangHits"));
            Do(s, "run 120");
            // The hit comes within 40 steps; the return within 120 more.
            Assert.Equal(1, Rise("DebugBoomerangReturns"));
        }

        [Fact]
        public void AGreenStarIsThrownAtTheEnemyAsAShurikenAndKillsThem()
        {
            Scenario s = Draw(-4, Ink.Green, "8 4.7 23", "player 2 4 3 2 pad", Shapes.Star);
            Do(s, "run 60");
            Assert.Equal(1, Rise("DebugShurikenKills"));
            Assert.Equal(1, P(2).KilledBy);
            // The shuriken must kill player 2 and credit player 1 without harming the thrower.
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void AGreenZigzagCrawlsAsASnakeLungesAndBitesAPlayer()
        {
            // Short enough that its middle comes within lunging range before its head bites.
            Scenario s = Draw(-14, Ink.Green, "6 -0.1 15", "player 2 8 3 2 pad", "0 0 1 1.5 2 0 3 1.5 4 0 5 1.5 6 0");
            Do(s, "run 120");
            Assert.Equal(1, Rise("DebugSnakes"));
            // Both a lunge and a bite must be counted, and the bite must carry player 2 past x 9.
            Assert.True(Rise("DebugSnakeLunges") >= 1 && Rise("DebugSnakeBites") >= 1);
            Assert.True(P(2).Position.x > (Fix)9);
        }
    }
}
