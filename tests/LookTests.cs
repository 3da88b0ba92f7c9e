using System.Linq;
using Example;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;
using static Tests.TestWorld;

namespace Tests
{
    // Nothing is drawn or heard here, so the tests check what the looks and sounds hold. The looks of one job
    // are checked in that job's test (statuses, signs, slicks, puddles, drops, bolts, fireballs, boulders, debris,
    // popped items, sounds); this one covers the pen's own.
    public class LookTests
    {
        // The HUD and its loop, the stroke, the special stand-in, the label, the tracer and the art.
        [Fact]
        public void ThePenHudTheStrokeAndItsSpecialHoldTheirArt()
        {
            Scenario s = Scenario.Run("platform 0 0 10 1\nplayer 5 -6 3 1 pad pen\nrun 20");
            Cast(s, 5, Ink.Purple);
            PenLook hud = PenManager.FindSession(5).Look;
            Assert.Contains(hud.GetComponentsInChildren<SpriteRenderer>(true), r => r.sprite == PenArt.LuxuryPen && Drawn(r.sprite));
            AudioSource scribble = Named("MitarelMod_PenScribble").Single().GetComponent<AudioSource>();
            Assert.True(scribble.loop && scribble.isPlaying && scribble.clip.samples > 0);
            Do(s, "stick 5 1 0.3\nrun 8\nstick 5 none\ndraw 5 -2.00 8.00 -3.18 4.38 -0.10 6.62 -3.90 6.62 -0.82 4.38 -2.00 8.00\nrun 2");
            PenManager.Stroke star = PenManager.Strokes.Single();
            Assert.Equal(Special.PowerStar, star.Special);
            Assert.Contains(star.Look.GetComponentsInChildren<LineRenderer>(), l => l.positionCount > 1);
            Assert.NotNull(star.Look.GetComponent<SpecialLook>());
            Assert.Contains(Named("MitarelMod_PenSpecialPart"), g => Drawn(g.GetComponent<SpriteRenderer>().sprite));
            Assert.Single(Named("MitarelMod_PenTracer"));
            Assert.Contains(Named("MitarelMod_PenLabelText"), g => g.GetComponent<TextMesh>().text.StartsWith("Power"));
            Do(s, "hold 5 jump\nrun 30");
            Assert.True(hud == null && scribble == null);
        }
    }
}
