/*
 * Each test writes a text scenario that places platforms and players and feeds them input for a
 * number of ticks, then checks the pen's state through the members that PenManager and TestWorld
 * bring in by using static. Most tests read a debug counter first and assert on the difference
 * afterwards, so the result does not depend on what earlier scenarios added. Tests that switch on
 * a debug flag such as DebugNoSpecials or DebugInfiniteInk turn it off again in a finally block,
 * so a failing assertion cannot leave the flag on for the tests that follow. Cast builds the
 * common opening: a floor, one pen player and the cast.
 */
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using Example;
using HarmonyLib;
using MiraVia.Abilities.MagicPen;
using MiraVia.Core;
using MiraVia.Core.AbilityManagement;
using UnityEngine;
using Xunit;
using static MiraVia.Abilities.MagicPen.PenManager;
using static Tests.TestWorld;

namespace Tests
{
    // Casting the pen and running a drawing session.
    public class CastingTests
    {
        // A floor; player <id> stands at (-3, 1.7) and casts the pen (his cursor starts at (-3, 4.1)).
        private static string Cast(int id, string kind = "pad", string extra = "") =>
            $"platform 0 0 12 1\nplayer {id} -3 3 1 {kind} pen\n{extra}\nrun 20\n"
            + (kind == "pad" ? $"hold {id} ability1\nrun 1\nrelease {id} ability1\n" : $"mouse {id} -3 4.1\nhold {id} left\nrun 1\nrelease {id} left\n")
            + "run 1\n";

        /// <summary>
        /// Strokes holds every stroke in the scenario, so tests with a second pen user filter by
        /// owner before they count.
        /// </summary>
        private static List<Stroke> Of(int owner) => Strokes.Where(st => st.Owner == owner).ToList();

        [Fact]
        public void RegisterAddsOnePenEntryBuiltFromInvisibility()
        {
            // The plugin must be loaded before the ability list is read, or the pen entry would
            // not be found.
            Scenario.EnsurePluginLoaded();
            Assert.NotNull(MiraVia.Plugin.Log);
            List<NamedSprite> list = SteamManager.instance.abilityIcons.sprites;
            // The entry is found by its PenMark component rather than by name, and Single also
            // fails if two entries carry it.
            NamedSprite pen = Assert.Single(list, e => e.associatedGameObject != null && e.associatedGameObject.GetComponent<PenMark>() != null);
            Assert.Equal("Magic Pen", pen.name);
            // The pen object carries no Invisibility behaviour, while the Invisibility entry below
            // still has it and has no PenMark, so making the pen left that entry as it was.
            Assert.Null(pen.associatedGameObject.GetComponent<Invisibility>());
            Assert.Equal((Fix)8, pen.associatedGameObject.GetComponent<InstantAbility>().cooldown);
            Assert.Empty(pen.associatedGameObject.GetComponent<InstantAbility>().AudioOnCast);
            GameObject invisibility = SteamManager.instance.Find("Invisibility").associatedGameObject;
            Assert.NotNull(invisibility.GetComponent<Invisibility>());
            Assert.True(invisibility.GetComponent<InstantAbility>().isInvisibilty);
            Assert.Null(invisibility.GetComponent<PenMark>());
        }

        [Fact]
        public void MissingIconFileStillRegistersWithThePlaceholderIcon()
        {
            Scenario.EnsurePluginLoaded();
            CustomAbility ability = AbilityRegistry.All.Single(a => a.Name == "Magic Pen");
            // The private static icons cache is read by reflection, and this ability's entry is
            // removed so that the next list build has to load IconFile again.
            var icons = (Dictionary<CustomAbility, Sprite>)AccessTools.Field(typeof(AbilityIcons), "icons").GetValue(null);
            icons.Remove(ability);
            string file = ability.IconFile;
            ability.IconFile = "absent.png";
            try
            {
                // A fresh manager builds the list again, so the lookup below sees the placeholder
                // made for the missing file.
                SteamManager steam = new SteamManager();
                steam.BuildAbilityList();
                Texture2D icon = steam.Find("Magic Pen").sprite.texture;
                // The index assumes a 64-pixel-wide texture: 32 * 64 + 32 = 2080 is row 32, column
                // 32, the middle pixel, and index 0 is a corner.
                Color32 middle = icon.GetPixels32()[32 * 64 + 32], corner = icon.GetPixels32()[0];
                Assert.Equal(new Color32(64, 153, 255, 255), middle);
                Assert.Equal(0, corner.a);
            }
            finally
            {
                // The second Remove is needed as well as restoring the file name: without it the
                // cached placeholder would stay in place for later tests.
                ability.IconFile = file;
                icons.Remove(ability);
            }
        }

        [Fact]
        public void CastOpensASessionWithFullTanksAndTheLook()
        {
            // Every cast adds one to DebugSessions, so the baseline lets the assertion below
            // expect exactly one more.
            int before = DebugSessions;
            Scenario.Run("volume 0.5\n" + Cast(1));
            Session s = FindSession(1);
            Assert.NotNull(s);
            Assert.Equal(before + 1, DebugSessions);
            // The cursor opens 2.4 above the body: the player stands at y 1.7 and the cursor
            // starts at y 4.1.
            Assert.True(Vec2.Distance(s.Slime.body.position + new Vec2(Fix.Zero, (Fix)2.4), s.Cursor) < (Fix)0.01);
            Assert.Equal(new[] { 70, 50, 50, 55 }, s.Tanks.Select(t => (int)t));
            // A cooldown of 10000 keeps the ability blocked while the session is open; the close
            // tests below expect it back at 8.
            Assert.Equal((Fix)10000, s.Ability.cooldown);
            Assert.Equal("MitarelMod_MagicPenLook", s.Look.gameObject.name);
            Assert.True(s.Look.IndicatorsHidden);
            // At the game's effects volume 0.5 the sound plays at half its own 0.6.
            Assert.Equal(0.3f, Voice("Pen_Open").volume);
            // The sound is the synthesised clip (no kalem_ac.wav here).
            AudioClip open = Voice("Pen_Open").clip;
            // Reading the samples shows the clip has real content; a clip of zeros would fail
            // Contains.
            float[] samples = new float[open.samples];
            open.GetData(samples, 0);
            Assert.Contains(samples, x => x != 0f);
        }

        [Fact]
        public void NoSecondCastWhilePainting()
        {
            // Player 2 is added after player 1's cast, so only player 1 is painting when
            // castability is checked.
            Scenario sc = Scenario.Run(Cast(1) + "player 2 3 3 2 pad pen\nrun 2\n");
            AbilityMonoBehaviour pen = P(1).Slime.abilities[0];
            Assert.False(pen.IsCastable(P(1)));
            Assert.True(P(2).Slime.abilities[0].IsCastable(P(2)));
            // Jump closes the session, and after one tick the pen can be cast again.
            sc.Exec("hold 1 jump");
            sc.Exec("run 1");
            Assert.True(pen.IsCastable(P(1)));
        }

        [Fact]
        public void StickMovesTheCursorAt24AndRange24ClampsIt()
        {
            // Holding the stick up for 30 ticks must move the cursor 12 units beyond its 2.4
            // start, which is 0.4 a tick.
            Scenario sc = Scenario.Run(Cast(1) + "stick 1 0 1\nrun 30\n");
            Session s = FindSession(1);
            Assert.InRange((double)(s.Cursor.y - s.Slime.body.position.y), 2.4 + 11.9, 2.4 + 12.1);
            // Another 60 ticks at 0.4 would carry the cursor 36 from the body, so ending at 24
            // shows the range clamp.
            sc.Exec("run 60");
            Assert.Equal(24.0, (double)Vec2.Distance(s.Cursor, s.Slime.body.position), 2);
            // The stick moves the cursor only: the grounded painter stays where he stands while he draws.
            Vec2 at = P(1).Position;
            // The lines go in this order so the pen is already drawing when the stick pushes left.
            foreach (string line in new[] { "hold 1 ability1", "stick 1 -1 0", "run 20" }) sc.Exec(line);
            Assert.True(P(1).Position == at && s.Drawing);
        }

        [Fact]
        public void MouseStrokesAreRetracedOneAfterAnother()
        {
            int trails = PenAim.DebugTrailStrokes, queued = PenAim.DebugQueued;
            // An L from (-4, 6) to (0, 6) to (0, 9), then, while it is still being followed, a line from (5, 5) up.
            string mouse = "mouse 1 -4 6\nhold 1 left\n";
            // Each step moves the mouse one unit and runs one tick, so the L is drawn while it is
            // still being retraced.
            foreach (string at in new[] { "-3 6", "-2 6", "-1 6", "0 6", "0 7", "0 8", "0 9" }) mouse += $"run 1\nmouse 1 {at}\n";
            // The second press starts while the L is still being followed, which is what makes
            // DebugQueued rise by one.
            mouse += "run 1\nrelease 1 left\nmouse 1 5 5\nrun 1\nhold 1 left\nrun 1\nmouse 1 5 7\nrun 1\nmouse 1 5 9\nrun 1\nrelease 1 left\nrun 90\n";
            Scenario.Run(Cast(1, "mouse") + mouse);
            Assert.Equal(trails + 2, PenAim.DebugTrailStrokes);
            Assert.Equal(queued + 1, PenAim.DebugQueued);
            // Two strokes and no more: neither the click that cast the pen nor the pen's flight between them draws.
            Assert.Equal(2, Of(1).Count);
            // The L never goes right of x 0 and the line stays at x 5, so the 4 split tells them
            // apart by their pivots.
            Stroke l = Of(1).Single(st => st.Pivot.x < (Fix)4), line = Of(1).Single(st => st.Pivot.x > (Fix)4);
            // Segments are half-unit steps; the extra 0.01 allows for fixed-point rounding.
            foreach (Seg g in l.Segs.Concat(line.Segs)) Assert.True(Vec2.Distance(g.A, g.B) <= (Fix)0.51);
            // Every start point must lie within 0.3 of the L's path: x at most 0 and y at least 6.
            Assert.True(l.Segs.All(g => g.A.x < (Fix)0.3 && g.A.y > (Fix)5.7));
            Assert.True(line.Segs.All(g => Fix.Abs(g.A.x - (Fix)5) < (Fix)0.3));
            // Each is inked from its first point.
            Assert.True(Vec2.Distance(l.Segs[0].WA, new Vec2((Fix)(-4), (Fix)6)) < (Fix)0.3 && Vec2.Distance(line.Segs[0].WA, new Vec2((Fix)5, (Fix)5)) < (Fix)0.3);
        }

        [Fact]
        public void HoldingTheButtonLaysHalfUnitSolidSegments()
        {
            // The block on the cursor's path should raise DebugBlocked, and player 2 under the
            // stroke's end should raise DebugInside.
            int blocked = DebugBlocked, inside = DebugInside;
            // A block on the line's way, and player 2 standing just under its end.
            Scenario sc = Scenario.Run(Cast(1, extra: "platform 2 4.1 0.4 0.4\nplatform 7 2 1 0.5\nplayer 2 7 4 2 pad") + "hold 1 ability1\nstick 1 1 0\nrun 12\n");
            Session s = FindSession(1);
            Stroke st = s.Current;
            Assert.Equal(State.Drawing, st.State);
            // Twelve ticks of the stick at 0.4 a tick lay 8 half-unit segments, and the block
            // holds back the rest.
            Assert.Equal(8, st.Segs.Count);
            Assert.All(st.Segs, g => Assert.Equal("MitarelMod_InkSegment", g.Body.gameObject.name));
            // The tank drops by 0.5 per segment: 70 - 8 * 0.5 = 66.
            Assert.Equal((Fix)66, s.Tank);
            // A straight draw to (9, 4.1) runs through the block and through player 2's area, and
            // finishing it makes every stroke solid.
            sc.Exec("draw 1 9 4.1");
            Assert.True(DebugBlocked > blocked && DebugInside > inside);
            List<Seg> segs = Of(1).SelectMany(x => x.Segs).ToList();
            Assert.All(Of(1), x => Assert.Equal(State.Solid, x.State));
            Assert.All(segs, g => Assert.True(Vec2.Distance(g.A, g.B) <= PenTuning.Step && g.Body != null));
            // A segment's A.x + B.x is twice its middle x, so this rules out middles within 0.6 of
            // x 2, the block, and within 0.8 of x 7, player 2.
            Assert.DoesNotContain(segs, g => Fix.Abs(g.A.x + g.B.x - (Fix)4) < (Fix)1.2 || Fix.Abs(g.A.x + g.B.x - (Fix)14) < (Fix)1.6);
            // The whole cost is the segment count times 0.5 taken from the first tank's 70, so
            // skipped places cost nothing.
            Assert.Equal((Fix)70 - (Fix)0.5 * segs.Count, s.Tank);
        }

        [Fact]
        public void FinishBridgesFillsSplitsAndJoins()
        {
            int merges = DebugMerges;
            // A square whose end stops 0.8 short of its start (no special: that is group D), then a line cut in
            // two by a block.
            DebugNoSpecials = true;
            Scenario sc;
            try
            {
                // The square runs from the cursor at (-3, 4.1) round to (-2.2, 4.1), 0.8 short of
                // its start; the platform at (6, 8) waits for the later line.
                sc = Scenario.Run(Cast(1, extra: "platform 6 8 1 1") + "draw 1 -3 8 1 8 1 4.1 -2.2 4.1\n");
            }
            finally
            {
                DebugNoSpecials = false;
            }
            Stroke square = Assert.Single(Of(1));
            // The gap was bridged, so the stroke counts as closed, has an anchor and an outline of
            // at least three points, and gets fill segments.
            Assert.True(square.Closed && square.Anchor != null && square.Outline.Count >= 3);
            Assert.Contains(square.Segs, g => g.Fill);
            // Fourteen ticks to the right move the cursor 5.6 units before the line is drawn.
            sc.Exec("stick 1 1 0");
            sc.Exec("run 14");
            sc.Exec("stick 1 none");
            // The line from (3.4, 8) to (10, 8) crosses the block at x 6, so it ends as two
            // strokes, three with the square.
            sc.Exec("draw 1 3.4 8 10 8");
            Assert.Equal(3, Of(1).Count);
            Assert.All(Of(1), x => Assert.True(x.State == State.Solid && x.Anchor != null));
            // Ink drawn from the end of the right half joins it.
            sc.Exec("draw 1 10 11");
            // Drawing on from (10, 8) merges into the right half, so the count stays 3 while
            // DebugMerges rises.
            Assert.Equal(3, Of(1).Count);
            Assert.True(DebugMerges > merges);
        }

        [Fact]
        public void ColourCyclesForwardOnAnotherButtonAndBothWaysOnAAndD()
        {
            Scenario sc = Scenario.Run(Cast(1) + "player 2 3 3 1 mouse pen\nrun 20\nmouse 2 3 4.1\nhold 2 left\nrun 1\nrelease 2 left\nrun 1\n");
            int cycles = DebugCycles;
            // Player 1 presses ability2 once, going forward; player 2 presses a twice, with a
            // release between, going back two colours.
            foreach (string line in new[] { "hold 1 ability2", "hold 2 a", "run 1", "release 1 ability2", "release 2 a", "run 1", "hold 2 a", "run 1" }) sc.Exec(line);
            Assert.Equal(Ink.Green, FindSession(1).Color);
            Assert.Equal(Ink.Red, FindSession(2).Color);
            foreach (string line in new[] { "release 2 a", "hold 2 d", "run 1" }) sc.Exec(line);
            Assert.Equal(Ink.Purple, FindSession(2).Color);
            // Four changes in all: one by player 1, two by a and one by d.
            Assert.Equal(cycles + 4, DebugCycles);
            Assert.Equal(1.45f, Voice("Pen_Color").pitch);
            // The colour is remembered for the next cast, in the next round too.
            sc.Exec("endround");
            // The scenario is already running, so the next round is started directly and Cast's
            // text is fed line by line through Exec.
            RoundManager.StartRound();
            foreach (string line in Cast(1).Split('\n')) sc.Exec(line);
            Assert.Equal(Ink.Green, FindSession(1).Color);
        }

        [Fact]
        public void EraserRemovesInkRefundsItAndSplitsTheRest()
        {
            int erased = DebugErased, rebuilds = DebugRebuilds;
            // The cursor ends at (3, 4.1) after the draw, and seven ticks left bring it to about x
            // 0.2, inside the line, before erasing.
            Scenario sc = Scenario.Run(Cast(1) + "draw 1 3 4.1\nstick 1 -1 0\nrun 7\nstick 1 none\n");
            Session s = FindSession(1);
            Fix tank = s.Tank;
            foreach (string line in new[] { "hold 1 select", "run 1", "release 1 select", "run 8" }) sc.Exec(line);
            Assert.True(DebugErased > erased && DebugRebuilds > rebuilds);
            // Erasing from the middle leaves two strokes, each rebuilt with bodies for all its
            // segments.
            Assert.Equal(2, Of(1).Count);
            Assert.All(Of(1), x => Assert.True(x.State == State.Solid && x.Segs.All(g => g.Body != null)));
            Assert.True(s.Refunded > Fix.Zero);
            // The refund goes straight back into the tank, so the tank rises by exactly the
            // refunded amount.
            Assert.Equal(tank + s.Refunded, s.Tank);
        }

        [Fact]
        public void StartCancelsOnceAButtonHeldAtTheCastIsReleased()
        {
            int cancels = DebugCancels, escapes = DebugEscapes;
            // Start is held from the moment of the cast; the five ticks show that holding it alone
            // does not close the pen.
            Scenario sc = Scenario.Run(Cast(1).Replace("hold 1 ability1", "hold 1 ability1 start") + "run 5\n");
            Session s = FindSession(1);
            Assert.NotNull(s);
            // Only a fresh press after the release cancels, which counts as one cancel and one
            // escape.
            foreach (string line in new[] { "release 1 start", "run 1", "hold 1 start", "run 1" }) sc.Exec(line);
            Assert.Null(FindSession(1));
            Assert.Equal(cancels + 1, DebugCancels);
            Assert.Equal(escapes + 1, DebugEscapes);
            // Cancelling restores the cooldown to 8, and the first ability timer, read from a
            // private field, is zero, so the ability is ready at once.
            Assert.Equal((Fix)8, s.Ability.cooldown);
            Assert.Equal(Fix.Zero, AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityTimers")(s.Slime)[0]);
            Assert.NotNull(Voice("Pen_Close"));
            // The Jump that closes the pen leaves the player on the ground; a later Jump jumps.
            sc = Scenario.Run(Cast(1) + "hold 1 jump\nrun 1\n");
            // The same tick's jump closes the pen and is used up by that, so the player is still
            // grounded.
            Assert.True(FindSession(1) == null && P(1).Slime.playerPhysics.IsGrounded());
            // After release and 30 ticks on the ground, a new jump takes the player off the floor.
            foreach (string line in new[] { "release 1 jump", "run 30", "hold 1 jump", "run 1" }) sc.Exec(line);
            Assert.False(P(1).Slime.playerPhysics.IsGrounded());
        }

        [Fact]
        public void SessionEndsOnDeathEmptyTanksAndTime()
        {
            // Three players cast on the same tick, so each session can end in a different way in
            // the same step.
            string text = "platform 0 0 12 1\nplayer 1 -3 3 1 pad pen\nplayer 2 0 3 1 pad pen\nplayer 3 3 3 1 pad pen\nrun 20\n"
                + "hold 1 ability1\nhold 2 ability1\nhold 3 ability1\nrun 1\nrelease 1 ability1\nrelease 2 ability1\nrelease 3 ability1\nrun 1\n";
            Scenario sc = Scenario.Run(text);
            PenLook look = FindSession(2).Look;
            Session empty = FindSession(3);
            // Killing player 2 must end his session and destroy its look.
            P(2).Slime.GetPlayerCollision().killPlayer(1);
            // Zeroing all four tanks by hand ends session 3 on the next tick, and the cooldown
            // goes back to 8 as after a cancel.
            for (int i = 0; i < 4; i++) empty.Tanks[i] = Fix.Zero;
            sc.Exec("run 1");
            Assert.Null(FindSession(2));
            Assert.True(look == null);
            Assert.Null(FindSession(3));
            Assert.Equal((Fix)8, empty.Ability.cooldown);
            // Session 1 must survive 1290 more ticks and be gone 30 ticks later, so its time limit
            // lies in that window.
            sc.Exec("run 1290");
            Assert.NotNull(FindSession(1));
            sc.Exec("run 30");
            Assert.Null(FindSession(1));
        }

        [Fact]
        public void InfiniteInkKeepsTanksFullAndHasNoTimeLimit()
        {
            int segments = DebugSegments;
            // The flag is static and is turned off in finally, so a failure here cannot leave
            // later tests with infinite ink.
            DebugInfiniteInk = true;
            try
            {
                // Fourteen hundred ticks is past the time limit found in
                // SessionEndsOnDeathEmptyTanksAndTime, yet the session stays open.
                Scenario sc = Scenario.Run(Cast(1) + "run 1400\n");
                Session s = FindSession(1);
                Assert.NotNull(s);
                Assert.True(s.Infinite);
                string zigzag = "draw 1";
                // Ten points at x -3, -1 up to 15, with y going between 20 and 5, make long legs
                // that would use up a normal tank.
                for (int i = 0; i < 10; i++) zigzag += $" {-3 + 2 * i} {(i % 2 == 0 ? 20 : 5)}";
                sc.Exec(zigzag);
                Assert.Equal(segments + 256, DebugSegments);
                // The tanks are still at their opening values after 256 segments.
                Assert.Equal(new[] { 70, 50, 50, 55 }, s.Tanks.Select(t => (int)t));
                Assert.Contains(s.Look.GetComponentsInChildren<SpriteRenderer>(true), r => r.sprite == PenArt.Infinity && r.enabled);
            }
            finally
            {
                DebugInfiniteInk = false;
            }
        }

        [Fact]
        public void APainterInTheAirHoversDownSlowlyOnACarpet()
        {
            int hover = DebugHoverTicks;
            // The player starts at y 12 with no platform under him and water far below at -30, so
            // he is in the air when he casts.
            Scenario.Run("level water -30\nplayer 1 -3 12 1 pad pen\nrun 1\nhold 1 ability1\nrun 1\nrelease 1 ability1\nrun 30\n");
            Session s = FindSession(1);
            Assert.True(s.Hovering);
            // After 30 ticks he sinks at about 0.45 a tick and is still above y 11.5, which shows
            // the slow hover.
            Assert.InRange((double)s.Slime.body.selfImposedVelocity.y, -0.47, -0.44);
            Assert.True(P(1).Position.y > (Fix)11.5);
            Assert.True(DebugHoverTicks >= hover + 30);
            Assert.True(s.Look.DebugPosed);
            Assert.Contains(s.Look.GetComponentsInChildren<SpriteRenderer>(true), r => r.sprite == PenArt.Carpet && r.color.a > 0.5f);
        }
    }
}
