/*
 * Start puts a pad player at the left of a wide platform and casts with a chosen colour, and each
 * test then brings in an object from the game or from another ability and checks how ink and
 * object act on each other. Some tests drive that contact through the scenario's input, while
 * others call PenManager's hooks directly (FreezeByRay, PushInk, OnCollide) with hand-built hit
 * records. The last test covers the signature left on an opponent who stands on the ink.
 */
using System.Linq;
using BoplFixedMath;
using Example;
using UnityEngine;
using MiraVia.Abilities.MagicPen;
using Xunit;
using static MiraVia.Abilities.MagicPen.PenManager;
using static Tests.TestWorld;

namespace Tests
{
    // The ink against the game's and the sibling abilities' objects, and the signs it leaves.
    public class InteractionTests
    {
        // A pad player on a wide platform casts the pen with the colour, then the scenario goes on with the given lines.
        private static Scenario Start(Ink color, string more)
        {
            Scenario s = Scenario.Run("platform 0 0 10 1\nplayer 1 -8 3 1 pad pen\nrun 20");
            Cast(s, 1, color);
            Do(s, more);
            return s;
        }

        // The ray of the sibling FreezeRay ability: a hit on the first body of the only stroke.
        private static RaycastInformation HitOn(Stroke st)
        {
            // Only segments that still have a body can be hit, so erased or bodiless ones are
            // skipped.
            Boulder body = st.Segs.First(g => g.Body != null).Body;
            // The record gives the segment's physics parent and its body position, which is what
            // FreezeByRay reads as the hit.
            return new RaycastInformation { pp = body.hitbox.GetPhysicsParent(), nearPos = body.body.position };
        }

        [Fact]
        public void FreezeByRayMakesRedInkHarmlessIceThatBreaksUnderWalking()
        {
            Scenario s = Start(Ink.Red, "draw 1 -2 6 12 6\nrun 5");
            Stroke st = Strokes.Single();
            // The ink is hit while it is solid and red; after freezing, its body's platform type
            // is ice.
            Assert.True(FreezeByRay(HitOn(st)));
            Assert.True(st.Frozen && st.State == State.Solid);
            Assert.Equal(PlatformType.Ice, st.Segs.First(g => g.Body != null).Body.GetComponent<StickyRoundedRectangle>().platformType);
            Do(s, "player 2 4 9 2 pad\nrun 60");
            Player p2 = P(2);
            // Player 2 lands on the frozen red ink and stays alive, so the ice no longer kills.
            Assert.True(p2.IsAlive && p2.Slime.playerPhysics.IsGrounded());
            // Forty ticks of walking right break the ice, and the stroke leaves the list while
            // player 2 lives.
            Do(s, "hold 2 d\nrun 40");
            Assert.DoesNotContain(st, Strokes);
            Assert.True(p2.IsAlive);
        }

        [Fact]
        public void FreezeByRayRebuildsFallingGreenInkAsStaticIce()
        {
            Scenario s = Start(Ink.Green, "draw 1 -2 6 3 6\nrun 20");
            Stroke st = Strokes.Single();
            // The hit comes 20 ticks after the draw, while the green ink is falling.
            Assert.True(FreezeByRay(HitOn(st)));
            Vec2 at = st.Segs[0].WA;
            Do(s, "run 60");
            // The first segment's world point does not move in 60 ticks, and no stroke is left
            // dynamic.
            Assert.Equal(at, st.Segs[0].WA);
            Assert.All(Strokes, x => Assert.True(x.Frozen && x.State == State.Solid && !Dynamic(x)));
        }

        [Fact]
        public void BlackHoleEatsAndPullsInkAndGrows()
        {
            Scenario s = Start(Ink.Blue, "draw 1 -2 6 8 6\nrun 5");
            Stroke st = Strokes.Single();
            Boulder body = st.Segs.Last(g => g.Body != null).Body;
            BlackHole hole = Spawner.BlackHole(new Vec2((Fix)0, (Fix)8), Vec2.zero, Fix.One, -1);
            // The collision is passed in by hand with the last segment's physics parent.
            hole.OnCollide(new CollisionInformation { colliderPP = body.hitbox.GetPhysicsParent() });
            // The body is not destroyed at the moment of contact, and the hole's mass stays 1, so
            // the eating happens over the following ticks.
            Assert.False(body.IsDestroyed);
            Assert.Equal(Fix.One, hole.GetMass());
            int segs = st.Segs.Count;
            Do(s, "run 30");
            // After 30 ticks some segments are gone but at least one is left, and the suck sound
            // is playing.
            Assert.InRange(Strokes.Sum(x => x.Segs.Count), 1, segs - 1);
            Assert.True(Named("blackHoleSuck").Single().GetComponent<AudioSource>().isPlaying);
            Do(s, "run 60");
            Assert.Empty(Strokes);
            // Once all the ink is gone, the hole's mass is above 5, so eating ink made it grow.
            Assert.True(hole.GetMass() > (Fix)5);
        }

        [Fact]
        public void MachoOnInkGougesItAndThrowsAnInkBoulderThatMeltsInWater()
        {
            Scenario s = Start(Ink.Blue, "draw 1 -2 6 8 6\nplayer 2 4 9 2 pad Macho\nrun 40");
            Stroke st = Strokes.Single();
            // The width is measured after player 2 has landed, so the shrink below comes from the
            // ability alone.
            Fix width = st.BoundMax.x - st.BoundMin.x;
            Do(s, "hold 2 ability1\nrun 30");
            Assert.True(st.BoundMax.x - st.BoundMin.x < width);
            InkBoulder ib = InkBoulders.Single();
            Assert.Equal(BoulderColor(Ink.Blue, false), ib.Boulder.GetComponent<SpriteRenderer>().color);
            Assert.Equal((Fix)18, ib.Life);
            // The boulder carries two Doodle children and its colour comes from BoulderColor for
            // blue, not burning.
            Assert.Equal(2, ib.Boulder.GetComponentsInChildren<Doodle>().Length);
            // After release and 150 ticks the boulder is destroyed and leaves a single blue slick.
            Do(s, "release 2 ability1\nrun 150");
            Assert.Empty(InkBoulders);
            Assert.True(ib.Boulder.IsDestroyed);
            Assert.Equal(Ink.Blue, Slicks.Single().Color);
        }

        [Fact]
        public void MagnetGunHoldsGreenInkAndThrowsItIntoAKill()
        {
            // Player 2 faces the ink at x 6, grabs it while pointing left, then lifts it for 20
            // ticks.
            Scenario s = Start(Ink.Green, "draw 1 -2 6 3 6\nplayer 2 6 3 2 pad MagnetGun\nrun 60\nstick 2 -1 0\nhold 2 ability1\nrun 1\nstick 2 0 1\nrun 20");
            Stroke st = Strokes.Single();
            Assert.True(st.Held);
            // Aiming left and a little down and releasing throws the ink into player 1 at x -8.
            Do(s, "stick 2 -1 -0.3\nrelease 2 ability1\nrun 1\nstick 2 none\nrun 20");
            Player p1 = P(1);
            Assert.False(p1.IsAlive);
            // The kill is credited to player 2, who threw it, not to the ink's owner.
            Assert.Equal(2, p1.KilledBy);
            Assert.True(P(2).IsAlive);
        }

        [Fact]
        public void PushInkMovesGreenInkOncePerTickByTheHardestPush()
        {
            Start(Ink.Green, "draw 1 -2 6 3 6\nrun 60");
            Stroke st = Strokes.Single();
            CompositeBody c = Composite(st);
            Vec2 v0 = c.combinedBody.velocity;
            // The first push, 10 up, raises the composite's velocity.
            Assert.True(PushInk(st.Segs[0], new Vec2(Fix.Zero, (Fix)10), c.position));
            Vec2 v1 = c.combinedBody.velocity;
            Assert.True(v1.y > v0.y);
            // A weaker push of 5 in the same tick changes nothing.
            Assert.True(PushInk(st.Segs[1], new Vec2(Fix.Zero, (Fix)5), c.position));
            Assert.Equal(v1, c.combinedBody.velocity);
            // A push of 20 adds as much again as the first did, which matches applying only the 10
            // above the hardest push so far.
            Assert.True(PushInk(st.Segs[1], new Vec2(Fix.Zero, (Fix)20), c.position));
            Assert.Equal(v1.y + (v1.y - v0.y), c.combinedBody.velocity.y);
        }

        [Fact]
        public void PlatformControlSteersTheInkUnderThePlayer()
        {
            Scenario s = Start(Ink.Blue, "draw 1 -2 6 8 6\nplayer 2 4 9 2 pad PlatformControl\nrun 40");
            Stroke st = Strokes.Single();
            Fix y = P(2).Position.y;
            // Holding the stick up for 30 ticks with the ability on lifts the ink's offset by more
            // than 3.
            Do(s, "hold 2 ability1\nstick 2 0 1\nrun 30\nrelease 2 ability1\nstick 2 none\nrun 10");
            Assert.True(st.Offset.y > (Fix)3 && st.State == State.Solid);
            Player p2 = P(2);
            // Player 2 went up with the ink and still stands on an ink surface.
            Assert.True(p2.Position.y > y + (Fix)3);
            Assert.NotNull(Surface(p2.Slime.playerPhysics.getAttachedGround()));
        }

        [Fact]
        public void ItemsPlantedOnAClosedDrawingRideItAndPopOffWhenItBreaks()
        {
            // The three points with the cursor's start make a closed triangle; player 2 lands on
            // it and casts Spark there.
            Scenario s = Start(Ink.Blue, "draw 1 -2 4.1 -5 8 -8 4.1\nplayer 2 -5 11 2 pad Spark\nrun 40\nhold 2 ability1\nrun 1\nrelease 2 ability1\nrun 5");
            Stroke st = Strokes.Single();
            GameObject item = st.Attached.Single();
            Assert.Equal("SparkNode", item.name);
            Sprite look = item.GetComponent<SpriteRenderer>().sprite;
            // Erasing with select breaks the drawing, and the item pops off as a part with its own
            // sprite.
            Do(s, "hold 1 select\nrun 10\nrelease 1 select\nrun 30");
            Assert.Empty(st.Attached);
            Assert.Contains(Named("MitarelMod_PoppedPart"), g => g.GetComponent<SpriteRenderer>().sprite == look);
            s.Exec("run 120");
            // Popped items are gone 120 ticks later.
            Assert.Empty(Named("MitarelMod_PoppedItem"));
        }

        [Fact]
        public void SpikeCastFromAClosedDrawingGrowsOutOfItsOutline()
        {
            Scenario s = Start(Ink.Blue, "draw 1 -2 4.1 -5 8 -8 4.1\nplayer 2 -5 11 2 pad Spike\nrun 40\nhold 2 ability1\nrun 1\nrelease 2 ability1\nrun 1");
            Stroke st = Strokes.Single();
            SpikeAttack spike = st.Attached.Single().GetComponent<SpikeAttack>();
            Vec2 at = spike.GetComponent<FixTransform>().position;
            // The spike stands outside the drawing's outline and within one unit of player 2.
            Assert.False(Inside(st, at));
            Assert.True(Vec2.Distance(at, P(2).Position) < Fix.One);
            Do(s, "hold 1 select\nrun 10\nrelease 1 select\nrun 10");
            Assert.NotEmpty(Object.FindObjectsOfType<PoppedItem>(true));
        }

        [Fact]
        public void DestroyingAnInkMassBoxUnlinksItFromTheInkComposite()
        {
            Scenario s = Start(Ink.Green, "draw 1 -2 6 3 6\nrun 10");
            Stroke st = Strokes.Single();
            CompositeBody c = Composite(st);
            // The box's id must be in the composite's list before it is destroyed.
            DPhysicsBox box = st.PhysicsBoxes.First();
            int id = box.GetPhysicsParent().instanceId;
            Assert.Contains(id, c.boxIds);
            Updater.DestroyFix(box);
            // A null argument must go through without throwing, or the test would fail here.
            Updater.DestroyFix((MonoBehaviour)null);
            Assert.DoesNotContain(id, c.boxIds);
            Do(s, "run 60");
            // With one box fewer, the same composite still falls and lands.
            Assert.Equal(State.Landed, st.State);
            Assert.Same(c, Composite(st));
        }

        [Fact]
        public void InkSignsAnOpponentStandingOnItButNotATeammate()
        {
            // Player 2 stands on the ink; player 3 has 1 as his fourth number, like the owner,
            // which makes him a teammate here, and he is not signed.
            Scenario s = Start(Ink.Blue, "draw 1 -2 6 8 6\nplayer 2 4 9 2 pad\nplayer 3 0 9 1 pad\nrun 40");
            Sign sign = Signs.Single();
            // The sign records the signed player, the ink's owner and the colour.
            Assert.Equal((2, 1, Ink.Blue), (sign.PlayerId, sign.Owner, sign.Color));
            Assert.True(IsSigned(2) && !IsSigned(3));
            SignLook look = Object.FindObjectsOfType<SignLook>(true).Single();
            Assert.Equal("MitarelMod_InkSignature", look.name);
            Assert.Contains(look.GetComponentsInChildren<LineRenderer>(true), l => l.name == "MitarelMod_SignInk" && l.positionCount > 0);
            // The paint sprite is the signed player's own sprite.
            Assert.Same(P(2).Slime.GetPlayerSprite().sprite, look.GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "MitarelMod_SignPaint").sprite);
            // Erasing the ink with select for 40 ticks and waiting 200 more removes the sign.
            Do(s, "hold 1 select\nstick 1 -1 0\nrun 40\nrelease 1 select\nstick 1 none\nrun 200");
            Assert.False(IsSigned(2));
            Assert.Empty(Signs);
        }
    }
}
