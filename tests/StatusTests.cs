/*
 * Applies Freeze, Hypnotize and PowerUp directly to player 2 through Apply. It follows each status
 * over its lifetime in sim steps: its effect on movement, its look, when it ends, and the immunity
 * or hangover that comes after. Exec advances time between checks, so the step counts mark each
 * status's duration.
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
    // The pen's statuses, applied through the pen's own status functions (what a Snowflake, a Hypno
    // spiral or an eaten PowerStar calls).
    public class StatusTests
    {
        // Player 2 walks right on a wide platform; player 1 stands next to him.
        private const string Two = "platform 0 0 12 1\nplayer 1 -0.6 3 1 pad\nplayer 2 0.6 3 2 pad\nrun 30\n";

        [Fact]
        public void FrozenPlayerIsPinnedThenThawsAndIsImmuneForAWhile()
        {
            Scenario s = Scenario.Run(Two + "hold 2 d");
            int freezes = PenManager.DebugFreezes;
            Apply("Freeze", 2);
            Fix x = P(2).Position.x;
            s.Exec("run 60");
            Assert.True(PenManager.IsFrozen(2) && PenManager.IsBodyLocked(2));
            // With d held, player 2 must move less than 1.5 in 60 steps, which shows he is pinned
            // by the ice.
            Assert.True(P(2).Position.x - x < (Fix)1.5);
            Assert.Contains(PenManager.FindStatus(2).Look.GetComponentsInChildren<SpriteRenderer>(), r => r.sprite == PenArt.IceCube && r.color.a > 0.5f);
            Apply("Freeze", 2);
            // A Freeze applied while already frozen does not count as a new freeze.
            Assert.Equal(freezes + 1, PenManager.DebugFreezes);
            s.Exec("run 40");
            Assert.False(PenManager.IsFrozen(2) || PenManager.IsBodyLocked(2));
            Apply("Freeze", 2);
            // Right after thawing, player 2 is immune, so a new Freeze is refused. Over the next
            // 20 steps he walks more than 2 to the right.
            Assert.False(PenManager.IsFrozen(2));
            x = P(2).Position.x;
            s.Exec("run 20");
            Assert.True(P(2).Position.x - x > (Fix)2);
        }

        [Fact]
        public void HypnotisedPlayerHasInvertedControlsForThreeSeconds()
        {
            Scenario s = Scenario.Run(Two);
            Apply("Hypnotize", 2);
            // Holding right, he walks left.
            Fix x = P(2).Position.x;
            s.Exec("hold 2 d");
            s.Exec("run 20");
            // Holding d moves him more than 2 to the left within 20 steps.
            Assert.True(P(2).Position.x < x - (Fix)2);
            s.Exec("release 2 d");
            s.Exec("run 150");
            // He is still hypnotised 170 steps after being hit, and is free 20 steps later.
            Assert.True(PenManager.IsHypnotized(2) && PenManager.IsInverted(2));
            Assert.False(PenManager.IsInverted(1));
            // Spirals on the eyes found on the slime's sprite (the stand-in's plain disc gives one), under an eye mask.
            Assert.True(PenManager.FindStatus(2).Look.DebugEyes > 0);
            Assert.True(Drawn(Named("MitarelMod_PenEyeWhite").Single().GetComponent<SpriteRenderer>().sprite));
            s.Exec("run 20");
            Assert.False(PenManager.IsHypnotized(2) || PenManager.IsInverted(2));
            x = P(2).Position.x;
            s.Exec("hold 2 d");
            s.Exec("run 20");
            Assert.True(P(2).Position.x > x + (Fix)2);
            Apply("Hypnotize", 2);
            // Right after the hypnosis ends, a new one is refused.
            Assert.False(PenManager.IsHypnotized(2));
        }

        [Fact]
        public void PoweredPlayerIsShieldedBumpsOthersJumpsHigherThenHasAHangover()
        {
            Scenario s = Scenario.Run(Two);
            int bumps = PenManager.DebugPowerBumps, hangovers = PenManager.DebugHangovers;
            Apply("PowerUp", 2);
            s.Exec("run 1");
            Assert.True(PenManager.IsPowered(2));
            Assert.True(PenManager.DebugPowerBumps > bumps);
            // Player 1 stands to the left of player 2, so the bump gives him a negative x push.
            Assert.True(P(1).Slime.body.externalVelocity.x < Fix.Zero);
            P(2).Slime.GetPlayerCollision().killPlayer(1);
            // The shield makes the kill call fail, so player 2 stays alive.
            Assert.True(P(2).IsAlive);
            s.Exec("run 30");
            P(2).Slime.playerPhysics.Jump();
            // The jump speed is 22 × 1.25 = 27.5, while jumpStrength stays 22. So the boost goes
            // into the velocity, not into the stored strength.
            Assert.Equal((Fix)22 * (Fix)1.25, P(2).Slime.body.selfImposedVelocity.y);
            Assert.Equal((Fix)22, P(2).Slime.playerPhysics.jumpStrength);
            s.Exec("run 550");
            // Near the end of the power, the look shows a countdown that has reached 1.
            Assert.Contains(PenManager.FindStatus(2).Look.GetComponentsInChildren<TextMesh>(), t => t.text == "1");
            s.Exec("run 60");
            Assert.False(PenManager.IsPowered(2) || P(2).Slime.GetPlayerCollision().IsInvulnerable);
            Assert.True(PenManager.IsInverted(2));
            // The hangover inverts his controls and is counted once. It lasts less than 240 more
            // steps.
            Assert.Equal(hangovers + 1, PenManager.DebugHangovers);
            s.Exec("run 240");
            Assert.False(PenManager.IsInverted(2));
        }
    }
}
