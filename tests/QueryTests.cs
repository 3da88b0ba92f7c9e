/*
 * Exercises the pen manager's queries from the outside. Most tests start from Triangle, a live
 * blue stroke drawn by player 1, and probe its bodies, the drawer's session state and the geometry
 * helpers against known coordinates. One test shows that a single UpdateSim step ticks statuses
 * down, and that a round end removes every ink body and named look object. The powered-form test
 * builds its own scene without player 1.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;
using static Tests.TestWorld;

namespace Tests
{
    // The pen's driver and round reset, and the queries it offers to other code.
    public class QueryTests
    {
        /// <summary>
        /// Only player 1 gets the extra pen token. The 20 steps at the end let both players settle
        /// on the platform before anything is cast or drawn.
        /// </summary>
        private const string Players = "platform 0 0 10 1\nplayer 1 -6 3 1 pad pen\nplayer 2 4 3 2 pad\nrun 20";

        // Player 1 draws a closed blue triangle (plain ink: no special); 2 is an opponent.
        private static Scenario Triangle()
        {
            Scenario s = Scenario.Run(Players);
            Cast(s, 1, Ink.Blue);
            // The three points after the player id are (-2, 4.1), (-4, 7.5) and (-6, 4.1): a
            // triangle with its apex at y 7.5. The query test's coordinates are chosen against
            // this shape.
            Do(s, "draw 1 -2 4.1 -4 7.5 -6 4.1\nrun 5");
            return s;
        }

        [Fact]
        public void TheStepDrivesThePenAndTheRoundEndLeavesNoInkBehind()
        {
            // The ink bodies and the looks of the pen, the stroke and a status.
            string[] made = { "MitarelMod_InkSegment", "MitarelMod_InkRigidBody", "MitarelMod_InkMass", "MitarelMod_PenStroke",
                "MitarelMod_PenStatusLook", "MitarelMod_MagicPenLook" };
            // The true argument makes the search include inactive objects, so hidden looks still
            // count as left behind.
            int Left() => Object.FindObjectsOfType<GameObject>(true).Count(g => made.Contains(g.name));
            Scenario s = Triangle();
            Apply("Hypnotize", 2);
            Fix hypno = PenManager.FindStatus(2).Hypno;
            // One UpdateSim call of exactly FixedTimeStep must lower the hypno timer by exactly
            // one step, which shows the sim step is what drives the pen's statuses.
            Updater.UpdateSim(GameTime.FixedTimeStep);
            Assert.Equal(hypno - GameTime.FixedTimeStep, PenManager.FindStatus(2).Hypno);
            Assert.True(PenManager.DebugBodyCount > 0 && Left() > 0);
            // Both the manager's body count and every named object must reach zero within the 60
            // steps after the round end.
            Do(s, "endround\nrun 60");
            Assert.False(PenManager.Any);
            Assert.Equal(0, PenManager.DebugBodyCount + Left());
        }

        [Fact]
        public void PlayerQueriesFollowTheSessionAndItsEndAndTheMouseSpeeds()
        {
            Scenario s = Triangle();
            // While drawing, player 1 has a session, a locked body and the escape hold, all at
            // once.
            Assert.True(PenManager.FindSession(1) != null && PenManager.IsBodyLocked(1) && PenManager.HoldsEscape(1));
            // A single held jump step ends the session and unlocks the body. HoldsEscape outlives
            // the session and must be cleared within the next 30 steps.
            Do(s, "hold 1 jump\nrun 1\nrelease 1 jump");
            Assert.True(PenManager.FindSession(1) == null && !PenManager.IsBodyLocked(1) && PenManager.HoldsEscape(1));
            s.Exec("run 30");
            Assert.False(PenManager.HoldsEscape(1));
            Player.InputProfile mouse = new Player.InputProfile { UsesMouse = true, w_IS_DOWN = true };
            // SpeedOf must return exactly 130 for a mouse profile with w held.
            Assert.Equal((Fix)130, PenManager.SpeedOf(mouse));
        }

        [Fact]
        public void InkQueriesFindTheStrokeBehindABodyAPointAndARay()
        {
            Scenario s = Triangle();
            PenManager.Stroke st = PenManager.Strokes.Single();
            PenManager.Seg seg = st.Segs.First(g => g.Body != null);
            BoplBody body = seg.Body.GetComponent<BoplBody>();
            // This id, the instance id of the hitbox's physics parent, is the key that IsInk and
            // SegmentFor look up.
            int id = seg.Body.hitbox.GetPhysicsParent().instanceId;
            Assert.True(PenManager.IsInk(id) && PenManager.IsInkBody(body) && PenManager.IsFixedInk(body));
            Assert.Same(seg, PenManager.SegmentFor(id));
            Assert.Same(seg, PenManager.SegOf(seg.Body.GetComponent<StickyRoundedRectangle>()));
            Assert.Null(PenManager.GreenOf(body));
            // (-4, 5) lies between the sides, which cross y 5 near x -5.47 and x -2.53. (0, 5)
            // lies right of the triangle.
            Assert.True(PenManager.Inside(st, new Vec2((Fix)(-4), (Fix)5)) && !PenManager.Inside(st, new Vec2((Fix)0, (Fix)5)));
            // The point is 0.3 above the apex at y 7.5, inside the 0.5 radius. So the surface
            // found lies below it and the normal points up.
            Assert.True(PenManager.Overlap(st, new Vec2((Fix)(-4), (Fix)7.8), (Fix)0.5, out Vec2 surface, out Vec2 normal));
            Assert.True(normal.y > Fix.Zero && surface.y < (Fix)7.8);
            Assert.True(PenManager.RayThrough(st, new Vec2((Fix)(-10), (Fix)5), Vec2.right, out Fix near, out Fix far));
            // A ray from x -10 along y 5 enters near x -5.47 and leaves near x -2.53. That gives
            // near about 4.53 and far about 7.47.
            Assert.True(near > (Fix)4 && near < (Fix)5.5 && far > (Fix)6.5 && far < (Fix)8.5);
        }

        [Fact]
        public void APoweredFormThatDiesDropsItsShield()
        {
            Scenario.Run("platform 0 0 10 1\nplayer 2 4 3 2 pad\nrun 20");
            Apply("PowerUp", 2);
            int deaths = PenManager.DebugFormDeaths;
            PlayerCollision col = P(2).Slime.GetPlayerCollision();
            Assert.True(col.IsInvulnerable);
            // Killing the form directly must drop the invulnerability from PowerUp and add exactly
            // one to the form-death counter.
            P(2).Slime.OnFormDeath();
            Assert.False(col.IsInvulnerable);
            Assert.Equal(deaths + 1, PenManager.DebugFormDeaths);
        }
    }
}
