using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.MagicPen;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs G1-G12: nothing is drawn or heard here, so each test checks what the looks and sounds hold.
    public class LookTests
    {
        private static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        private static List<GameObject> Named(string name) =>
            Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == name).ToList();

        // A sprite of the procedural art: it has real, partly opaque pixels.
        private static bool Drawn(Sprite s) => s != null && s.texture.GetPixels32().Any(c => c.a > 0);

        // G1 (HUD and its loops), G2 (stroke), G3 (special stand-in), G9 (the tracer and label of a recognised shape), G11.
        [Fact]
        public void ThePenHudTheStrokeAndItsSpecialHoldTheirArt()
        {
            Scenario s = Scenario.Run("platform 0 0 10 1\nplayer 5 -6 3 1 pad pen\nrun 20");
            QueryTests.Cast(s, 5, Ink.Purple);
            PenLook hud = PenManager.FindSession(5).Look;
            Assert.True(hud.IndicatorsHidden);
            Assert.Contains(hud.GetComponentsInChildren<SpriteRenderer>(true), r => r.sprite == PenArt.LuxuryPen && Drawn(r.sprite));
            AudioSource scribble = Named("MitarelMod_PenScribble").Single().GetComponent<AudioSource>();
            Assert.True(scribble.loop && scribble.isPlaying && scribble.clip.samples > 0);
            QueryTests.Do(s, "stick 5 1 0.3\nrun 8\nstick 5 none\ndraw 5 -2.00 8.00 -3.18 4.38 -0.10 6.62 -3.90 6.62 -0.82 4.38 -2.00 8.00\nrun 2");
            PenManager.Stroke star = PenManager.Strokes.Single();
            Assert.Equal(Special.PowerStar, star.Special);
            Assert.NotNull(star.Look.GetComponent<SpecialLook>());
            Assert.Contains(Named("MitarelMod_PenSpecialPart"), g => Drawn(g.GetComponent<SpriteRenderer>().sprite));
            Assert.Single(Named("MitarelMod_PenTracer"));
            Assert.Contains(Named("MitarelMod_PenLabelText"), g => g.GetComponent<TextMesh>().text.StartsWith("Power"));
            QueryTests.Do(s, "hold 5 jump\nrun 30");
            Assert.True(hud == null && scribble == null);
        }

        // G4 (status markers), G5 (ink signature).
        [Fact]
        public void StatusMarkersAndTheSignatureShowTheirState()
        {
            Scenario s = Scenario.Run("platform 0 0 10 1\nplayer 1 -4 3 1 pad\nplayer 2 0 3 2 pad\nplayer 3 4 3 2 pad\nrun 20");
            StatusTests.Apply("Freeze", 1);
            StatusTests.Apply("Hypnotize", 2);
            PenManager.DebugPowerTime = (Fix)2;
            try { StatusTests.Apply("PowerUp", 3); }
            finally { PenManager.DebugPowerTime = Fix.Zero; }
            s.Exec("run 10");
            StatusLook frozen = PenManager.FindStatus(1).Look, hypno = PenManager.FindStatus(2).Look, power = PenManager.FindStatus(3).Look;
            Assert.Contains(frozen.GetComponentsInChildren<SpriteRenderer>(), r => r.sprite == PenArt.IceCube && r.color.a > 0.5f);
            Assert.True(hypno.DebugEyes > 0);
            Assert.Contains(power.GetComponentsInChildren<TextMesh>(), t => t.text == "2");
            PenManager.Stroke by = new PenManager.Stroke { Owner = 1, Color = Ink.Blue };
            PenManager.SignPlayer(P(2), by);
            SignLook sign = PenManager.Signs.Single().Look;
            SpriteRenderer paint = sign.GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "MitarelMod_SignPaint");
            s.Exec("run 2");
            Assert.Same(P(2).Slime.GetPlayerSprite().sprite, paint.sprite);
        }

        // G6 (slick), G7 (puddles and drops), G8 (bolt, fireball, ink boulder; labels are in the first test).
        [Fact]
        public void SlicksPuddlesDropsBoltsFireballsAndBouldersHoldTheirArt()
        {
            Scenario s = Scenario.Run("platform 0 0 10 1\nplayer 6 -6 3 1 pad pen\nrun 20");
            QueryTests.Cast(s, 6, Ink.Blue);
            QueryTests.Do(s, "draw 6 -2 4.1 -4 7.5 -6 4.1\nhold 6 jump\nrun 1\nrelease 6 jump\nrun 640");
            Assert.Contains(Named("MitarelMod_PenDrop"), g => g.GetComponent<SpriteRenderer>().sprite == IceArt.Drop);
            s.Exec("run 60");
            Assert.NotEmpty(PenManager.Puddles);
            Assert.All(PenManager.Puddles, pu => Assert.True(Drawn(pu.Look.GetComponentsInChildren<SpriteRenderer>()[0].sprite)));
            PenManager.Slick slick = (PenManager.Slick)typeof(PenManager).GetMethod("AddSlick", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { (Fix)0, (Fix)2, Ink.Red });
            Assert.Contains(slick.Look.GetComponentsInChildren<SpriteRenderer>(), r => r.sprite == PenArt.WaterInk);
            PenManager.FreezeSlicks(Fix.Zero);
            Assert.Equal(2, slick.Look.GetComponentsInChildren<SpriteRenderer>().Count(r => r.sprite == IceArt.Pixel || r.sprite == PenArt.WaterFilm));
            LightningBolt.Create(new List<Vector2> { Vector2.zero, Vector2.one, new Vector2(2f, 0f) }, 0.2f, Color.white, 0.5f);
            Assert.All(Named("MitarelMod_PenBoltLine"), g => Assert.True(g.GetComponent<LineRenderer>().positionCount >= 3));
            FireballLook fire = FireballLook.Create(new PenManager.Fireball { Pos = new Vec2((Fix)3, (Fix)5) });
            Assert.All(fire.GetComponentsInChildren<SpriteRenderer>(), r => Assert.Same(IceArt.Glow, r.sprite));
            Boulder rock = Spawner.Boulder(new Vec2((Fix)3, (Fix)5), Vec2.zero, -1);
            InkBoulderLook.Attach(rock, new PenManager.InkBoulder { Boulder = rock, Color = Ink.Red, Life = (Fix)4 });
            Assert.Equal(2, rock.GetComponentsInChildren<Doodle>().Length);
            Updater.DestroyFix(rock.gameObject);
        }

        // G9 (one-shot effects and popped items), G10 (debris), G12 (sounds).
        [Fact]
        public void EffectsSpawnDebrisThatExpiresAndSoundsAreSynthesisedAndRateLimited()
        {
            Scenario s = Scenario.Run("platform 0 0 10 1\nplayer 1 0 3 1 pad\nrun 10");
            PenFx.Crush(new Vector2(0f, 2f));
            List<GameObject> bits = Named("MitarelMod_Debris");
            Assert.NotEmpty(bits);
            Assert.All(bits, g => Assert.True(Drawn(g.GetComponent<SpriteRenderer>().sprite)));
            Debris d = Debris.Spawn(PenArt.Crumb, new Vector3(0f, 5f, 0f), 1f, Color.white, 0, 0);
            d.Velocity = Vector2.right;
            d.Gravity = 10f;
            d.MaxLife = 0.3f;
            s.Exec("run 6");
            Assert.True(d.transform.position.x > 0f && d.transform.position.y < 5f);
            PenFx.ItemPop(P(1).Slime.gameObject, Vector2.up * 5f);
            Assert.Same(P(1).Slime.GetPlayerSprite().sprite, Named("MitarelMod_PoppedPart").Single().GetComponent<SpriteRenderer>().sprite);
            s.Exec("run 120");
            Assert.True(d == null && bits.All(g => g == null) && Named("MitarelMod_PoppedItem").Count == 0);
            PenSounds.Chime();
            PenSounds.Chime();
            AudioSource[] voices = Named("MitarelMod_Audio").Single().GetComponentsInChildren<AudioSource>();
            AudioSource chime = voices.Single(v => v.clip != null && v.clip.name == "Pen_Chime" && v.isPlaying);
            float[] samples = new float[chime.clip.samples];
            chime.clip.GetData(samples, 0);
            Assert.Contains(samples, x => x != 0f);
        }
    }
}
