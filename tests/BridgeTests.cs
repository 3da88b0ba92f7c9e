using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.Possession;
using MiraVia.Abilities.SelfStab;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs H1-H4: the bridges to sibling abilities, looked up by name. The mod looks each sibling up once, as the game
    // starts, so the case with the siblings' stand-in runs in a fresh example process; this one never loads them.
    public class BridgeTests
    {
        // Runs example/scenarios/bridges.txt (siblings loaded first, then berserk, then a freeze shot) in its own process.
        private static string[] RunBridgesScenario([CallerFilePath] string here = "")
        {
            ProcessStartInfo start = new ProcessStartInfo(Environment.ProcessPath) { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(here), "..", "example", "scenarios", "bridges.txt"));
            using Process run = Process.Start(start);
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.DoesNotContain("kurulamadi", output);
            return output.Split("--- tick");
        }

        // In this process no sibling is ever loaded: each bridge falls back to the game, or to "no".
        [Fact]
        public void WithoutSiblingsEachBridgeFallsBack()
        {
            Scenario.Run("platform 0 0 10 1\nplayer 1 -3 3 1 pad\nplayer 2 0 3 2 pad\nplayer 3 3 3 1 pad\nrun 5");
            Assert.Same(PlayerHandler.Get().PlayerList(), ShadowClones.Combatants());
            Assert.True(ShadowClones.SameSide(1, 3) && ShadowClones.SameSide(9, 9) && !ShadowClones.SameSide(1, 2) && !ShadowClones.SameSide(1, 9));
            Assert.False(SelfStabManager.IsBerserk(1));
            GameObject slime = PlayerHandler.Get().GetPlayer(1).Slime.gameObject;
            StickyRoundedRectangle ground = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>(false)[0];
            Assert.False(FreezeBridge.Present || FreezeBridge.IsPlayerFrozen(1) || FreezeBridge.IsFrozen(slime)
                || FreezeBridge.IsTemporarilyIced(ground) || FreezeBridge.IsIceMade(ground));
            Assert.False(FreezeBridge.FindIceCube(Vec2.zero, Vec2.right, (Fix)20, out Fix dist, out Vec2 normal, out int layers));
            Assert.Equal(0, FreezeBridge.IceLayers(slime) + layers);
        }

        [Fact]
        public void WithTheSiblingsLoadedEachBridgeUsesTheirAnswer()
        {
            string[] p = RunBridgesScenario();
            Assert.Contains("sign on 2 by 1", p[1]);
            Assert.DoesNotContain("sign on 3", p[1]);
            Assert.Contains("tank 70.00, cursor (6.80, 4.10)", p[1]);
            Assert.DoesNotContain("cursor (6.80, 4.10)", p[2]);
        }

        // H4: eye spots, eye mask and ghost copy of a slime sprite with two white eyes (dark pupils) on a green body.
        [Fact]
        public void GhostSpritesFindTheEyesAndTintACopy()
        {
            Scenario.EnsurePluginLoaded();
            Texture2D tex = new Texture2D(40, 40, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[1600];
            for (int i = 0; i < px.Length; i++)
            {
                int x = i % 40, y = i / 40, ex = x < 20 ? 12 : 28;
                float body = (x - 19.5f) * (x - 19.5f) + (y - 19.5f) * (y - 19.5f), eye = (x - ex) * (x - ex) + (y - 24) * (y - 24);
                px[i] = eye <= 4 ? new Color32(20, 20, 20, 255) : eye <= 36 ? new Color32(250, 250, 250, 255)
                    : body <= 361 ? new Color32(40, 200, 60, 255) : new Color32(0, 0, 0, 0);
            }
            tex.SetPixels32(px);
            Sprite slime = Sprite.Create(tex, new Rect(0, 0, 40, 40), new Vector2(0.5f, 0.5f), 20f);
            var spots = GhostSprites.EyeSpots(slime);
            Assert.Equal(2, spots.Count);
            Assert.True(spots[0].x < -0.3f && spots[1].x > 0.3f && spots[0].y > 0.1f);
            Color32[] mask = GhostSprites.EyeMask(slime).texture.GetPixels32();
            Assert.True(mask[24 * 40 + 12].a == 255 && mask[10 * 40 + 20].a == 0);
            Sprite ghost = GhostSprites.Ghost(slime, new Color(1f, 0f, 0f));
            Color32 skin = ghost.texture.GetPixels32()[10 * 40 + 20];
            Assert.True(skin.r > skin.g + 100 && skin.a == 255);
            Assert.Same(ghost, GhostSprites.Ghost(slime, new Color(1f, 0f, 0f)));
        }
    }
}
