using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Example;
using HarmonyLib;
using MiraVia.Abilities.Possession;
using MiraVia.Abilities.SelfStab;
using UnityEngine;
using Xunit;
using static Tests.TestWorld;

namespace Tests
{
    // The bridges to sibling abilities, looked up by name, and the eye finder behind the hypno
    // look. The mod looks each sibling up once, as the game starts, so the case with the siblings' stand-in runs
    // in a fresh example process; this one never loads them.
    public class BridgeTests
    {
        private static string Here([CallerFilePath] string file = "") => file;

        // In this process no sibling is ever loaded: each bridge falls back to the game, or to "no".
        [Fact]
        public void WithoutSiblingsEachBridgeFallsBack()
        {
            Scenario.Run("platform 0 0 10 1\nplayer 1 -3 3 1 pad\nplayer 2 0 3 2 pad\nplayer 3 3 3 1 pad\nrun 5");
            Assert.Same(PlayerHandler.Get().PlayerList(), ShadowClones.Combatants());
            Assert.True(ShadowClones.SameSide(1, 3) && ShadowClones.SameSide(9, 9) && !ShadowClones.SameSide(1, 2) && !ShadowClones.SameSide(1, 9));
            Assert.False(SelfStabManager.IsBerserk(1));
            Assert.False(FreezeBridge.IsPlayerFrozen(1));
            // A second copy of the mod is no sibling: with both loaded when the bridges first look, each falls back.
            Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "MiraVia.MagicPen.dll"));
            Traverse.Create(typeof(ShadowClones)).Field("looked").SetValue(false);
            Traverse.Create(typeof(SelfStabManager)).Field("looked").SetValue(false);
            Assert.Same(PlayerHandler.Get().PlayerList(), ShadowClones.Combatants());
            Assert.False(ShadowClones.SameSide(1, 2) || SelfStabManager.IsBerserk(1));
        }

        [Fact]
        public void WithTheSiblingsLoadedEachBridgeUsesTheirAnswer()
        {
            // Siblings loaded first, then berserk (infinite ink), then a freeze shot (the pen pauses).
            string[] p = RunExample(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Here()), "..", "example", "scenarios", "bridges.txt")));
            Assert.Contains("sign on 2 by 1", p[1]);
            Assert.DoesNotContain("sign on 3", p[1]);
            Assert.Contains("tank 70.00, cursor (6.80, 4.10)", p[1]);
            Assert.DoesNotContain("cursor (6.80, 4.10)", p[2]);
        }

        // The eye spots and eye mask of a slime sprite with two white eyes (dark pupils) on a green body (the
        // stand-in's slime is a plain disc).
        [Fact]
        public void GhostSpritesFindTheEyesOfASlime()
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
        }
    }
}
