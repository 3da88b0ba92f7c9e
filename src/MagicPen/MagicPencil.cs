/*
 * Adds the Magic Pen ability by converting a copy of the game's Invisibility ability into a plain
 * cast tagged with PenMark, and draws the pen's ink from PenManager's data. PuddleLook follows one
 * PenManager.Puddle per instance, and a single DropLook mirrors the PenManager.Drops list each
 * frame using pooled sprites. Both only read puddle and drop fields such as position, normal,
 * size, age, life and colour. Their Update runs after scripts with a lower execution order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;
using UnityEngine.Events;

namespace MiraVia.Abilities.MagicPen
{
    /// <summary>
    /// Registers the Magic Pen ability, built from the Invisibility ability's template.
    /// </summary>
    internal static class PenAbility
    {
        public const string AbilityName = "Magic Pen";
        public static void Register()
        {
            // IsTemplate chooses the registry entry whose object has an Invisibility component,
            // and SetupTemplate then turns that copy into the pen.
            AbilityRegistry.Add(new CustomAbility
            {
                Name = AbilityName,
                IconFile = "MagicPen.png",
                PlaceholderColor = new Color(0.25f, 0.6f, 1f),
                IsTemplate = entry => entry.associatedGameObject.GetComponent<Invisibility>() != null,
                Setup = SetupTemplate,
                Translations = { [Language.Turkish] = "sihirli kalem" }
            });
        }

        static void SetupTemplate(GameObject template, NamedSprite source)
        {
            // The template comes from Invisibility, which makes the slime transparent; that part is removed.
            var instant = template.GetComponent<InstantAbility>();
            // DestroyImmediate removes the component at once rather than at the end of the frame,
            // so the template stops counting as Invisibility before the pen component is added.
            UnityEngine.Object.DestroyImmediate(template.GetComponent<Invisibility>());
            // A new empty event replaces the old one, so listeners attached to the template's cast
            // no longer fire on enter.
            instant.funcOnEnter = new UnityEngine.Events.UnityEvent();
            instant.EffectOnEnter = null;
            instant.AudioOnCast = "";
            instant.isInvisibilty = false;
            // The cooldown comes from PenTuning and is logged below as seconds, with up to two
            // decimals.
            instant.SetCoolDown(PenTuning.Cooldown);
            // PenMark is the tag the Harmony patches check to treat a cast as a Magic Pen cast.
            template.AddComponent<PenMark>();
            PenArt.Warmup();
            PenSounds.Warmup();
            Plugin.Log.LogInfo($"Magic Pen: bekleme suresi {(float)PenTuning.Cooldown:0.##} sn");
        }
    }

    /// <summary>Look of one ink puddle: a stain, a gloss highlight and a few drips.</summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class PuddleLook : MonoBehaviour
    {
        PenManager.Puddle pu;
        SpriteRenderer stain, gloss;
        SpriteRenderer[] drips;
        float[] dripLen, dripX;
        float t;
        float size;
        float angle;
        float endT = -1;
        bool erased, flip;

        public static PuddleLook Create(PenManager.Puddle pu)
        {
            var go = new GameObject("MitarelMod_PenPuddle");
            var look = go.AddComponent<PuddleLook>();
            look.pu = pu;
            int layer = PenFx.Layer;

            // Shape variant, mirroring, tilt and drips are seeded by the puddle's id.
            var rng = new System.Random(pu.Id * 7919);
            // One of five splat shapes (index 0 to 4), drawn at sorting order 20, between the
            // drips (19) and the gloss (22).
            look.stain = Child(go.transform, PenArt.SplatVariant(rng.Next(5)), layer, 20);
            look.flip = rng.Next(2) == 0;
            // A tilt between -10 and +10 degrees, applied to the stain only.
            look.angle = (float)rng.NextDouble() * 20f - 10f;
            look.gloss = Child(go.transform, PenArt.Gloss, layer, 22);
            // One or two drips.
            int dripCount = 1 + rng.Next(2);
            look.drips = new SpriteRenderer[dripCount];
            look.dripLen = new float[dripCount];
            look.dripX = new float[dripCount];
            for (int i = 0; i < dripCount; i++)
            {
                look.drips[i] = Child(go.transform, PenArt.Drip, layer, 19);
                // Drip length runs from 0.25 to 0.70, and the sideways offset from -0.3 to +0.3,
                // as a fraction of the stain scale.
                look.dripLen[i] = 0.25f + (float)rng.NextDouble() * 0.45f;
                look.dripX[i] = ((float)rng.NextDouble() - 0.5f) * 0.6f;
            }
            // Starts almost invisible so that Update grows it toward pu.Size.
            look.size = 0.01f;
            // Placed at once so the first frame already sits on the puddle and not at the origin.
            look.Place();
            return look;
        }

        /// <summary>
        /// Builds a sprite child with the shared sprite material on the effects sorting layer; the
        /// order value decides what is stacked above what.
        /// </summary>
        static SpriteRenderer Child(Transform parent, Sprite sprite, int fx, int order)
        {
            var go = new GameObject("MitarelMod_PenPuddlePart");
            go.transform.SetParent(parent, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = MiraVia.Abilities.FreezeRay.IceArt.DefaultSpriteMaterial;
            renderer.sortingLayerID = fx;
            renderer.sortingOrder = order;
            return renderer;
        }

        /// <summary>
        /// Starts the fade-out: 0.25 s and shrinking when erased, 0.5 s otherwise.
        /// </summary>
        public void End(bool wasErased)
        {
            erased = wasErased;
            // A value of 0 or more turns on the ending branch in Update; -1 means not ending.
            endT = 0f;
        }

        void Place()
        {
            Vector2 n = (Vector2)pu.Normal;
            // A zero or near-zero normal falls back to straight up, so the rotation stays defined.
            if (n.sqrMagnitude < 0.01f) n = Vector2.up;
            transform.position = (Vector2)pu.Pos;
            // Subtracting 90 degrees turns the object's local up toward the normal; for example, a
            // normal of (1,0) gives -90 degrees.
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // A missing puddle or a destroyed platform removes the visual at once, with no fade.
            if (pu == null || pu.Platform == null || pu.Platform.IsDestroyed)
            {
                // The platform is gone: the puddle goes too.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Placed again every frame so it follows any change to pu.Pos or pu.Normal.
            Place();

            // Grows smoothly toward the puddle's size.
            float targetSize = (float)pu.Size;
            // An exponential approach that does not depend on frame rate; at 60 fps each frame
            // closes about 21% of the gap to the target.
            size = Mathf.Lerp(size, targetSize, 1f - Mathf.Exp(-dt * 14f));

            // Fades over the last two seconds of life.
            float alpha = 1f;
            float left = (float)(pu.Life - pu.Age);
            // For example, one second of life left gives alpha 0.5.
            if (left < 2f) alpha = Mathf.Clamp01(left / 2f);

            // Ending: fades out over 0.25 s when erased (shrinking too), 0.5 s otherwise.
            float shrink = 1f;
            if (endT >= 0f)
            {
                endT += dt;
                // k runs from 0 to 1 over the fade; an erased puddle at 0.125 s has k 0.5, so
                // alpha is halved and its scale is 0.7.
                float k = endT / (erased ? 0.25f : 0.5f);
                // Once the fade completes, the object is destroyed.
                if (k >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
                alpha *= 1f - k;
                if (erased) shrink = 1f - k * 0.6f;
            }

            // The overall stain scale, which every child below is sized from.
            float s = ((float)PenTuning.PuddleHalf * 2.2f) * size * shrink;
            stain.transform.localPosition = Vector3.zero;
            stain.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            // Negative x mirrors the stain when flip is set, and y is flattened to 62% of x.
            stain.transform.localScale = new Vector3(flip ? -s : s, s * 0.62f, 1f);
            Color ink = PenArt.InkPool(pu.Color);
            stain.color = new Color(ink.r, ink.g, ink.b, 0.95f * alpha);

            // A gloss highlight that drifts slowly across the stain.
            float shimmer = Mathf.Sin(t * 0.8f + pu.Id) * 0.12f * s;
            gloss.transform.localPosition = new Vector3(-0.15f * s + shimmer, 0.1f * s, 0f);
            gloss.transform.localScale = new Vector3(0.35f * s, 0.25f * s, 1f);
            var col = PenArt.Light(pu.Color);
            gloss.color = new Color(col.r, col.g, col.b, 0.4f * alpha);

            // Drips run out over the first 1.6 s.
            for (int i = 0; i < drips.Length; i++)
            {
                float grown = Mathf.Clamp01(t / 1.6f);
                // An ease-out curve; at t = 0.8 s the linear 0.5 becomes 0.75.
                grown = 1f - (1f - grown) * (1f - grown);
                drips[i].transform.localPosition = new Vector3(dripX[i] * s, -0.05f, 0f);
                // Drips scale with the square root of size and not with s, so they stay thin on
                // large puddles; only their length uses shrink.
                drips[i].transform.localScale = new Vector3(0.22f * Mathf.Sqrt(size), dripLen[i] * grown * Mathf.Sqrt(size) * shrink, 1f);
                drips[i].color = new Color(ink.r, ink.g, ink.b, 0.9f * alpha);
            }
        }
    }

    /// <summary>
    /// Draws the ink drops in flight, one pooled sprite per drop, stretched and turned along its velocity.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class DropLook : MonoBehaviour
    {
        /// <summary>
        /// Maps each drop id to its current renderer; seen and gone are cleared and reused every
        /// frame.
        /// </summary>
        readonly Dictionary<int, SpriteRenderer> live = new Dictionary<int, SpriteRenderer>();
        readonly Stack<SpriteRenderer> pool = new Stack<SpriteRenderer>();
        readonly HashSet<int> seen = new HashSet<int>();
        readonly List<int> gone = new List<int>();
        static DropLook instance;

        /// <summary>
        /// Creates the single drop renderer when it is first needed, or again after it has been
        /// destroyed.
        /// </summary>
        public static void Ensure()
        {
            if (instance == null)
                instance = new GameObject("MitarelMod_PenDrops").AddComponent<DropLook>();
        }

        /// <summary>
        /// Reuses a disabled renderer from the pool when there is one; otherwise it creates a new
        /// child of this object.
        /// </summary>
        SpriteRenderer Take()
        {
            if (pool.Count > 0)
            {
                var back = pool.Pop();
                back.enabled = true;
                return back;
            }
            var go = new GameObject("MitarelMod_PenDrop");
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = MiraVia.Abilities.FreezeRay.IceArt.Drop;
            sr.sharedMaterial = MiraVia.Abilities.FreezeRay.IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = PenFx.Layer;
            sr.sortingOrder = 24;
            return sr;
        }

        void Update()
        {
            seen.Clear();
            var drops = PenManager.Drops;
            for (int i = 0; i < drops.Count; i++)
            {
                var drop = drops[i];
                seen.Add(drop.Id);
                // A drop id met for the first time gets a renderer, and that id keeps the same
                // renderer for as long as it stays in the list.
                if (!live.TryGetValue(drop.Id, out SpriteRenderer sr))
                    live[drop.Id] = sr = Take();
                Vector2 v = (Vector2)drop.Vel;
                float speed = v.magnitude;
                // A speed of 10 stretches the sprite to 1.6; the cap of 2.4 is reached at about
                // 23.3.
                float stretch = 1f + Mathf.Min(speed * 0.06f, 1.4f);
                sr.transform.position = (Vector2)drop.Pos;
                // The +90 degrees points the sprite's local negative y along the velocity; below a
                // speed of 0.1 the angle would be unstable, so no rotation is used.
                sr.transform.rotation = speed > 0.1f
                    ? Quaternion.Euler(0f, 0f, Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg + 90f)
                    : Quaternion.identity;
                sr.transform.localScale = new Vector3(0.2f, 0.2f * stretch, 1f);
                var col = PenArt.InkLine(drop.Color);
                // The ink line colour is darkened to 80%, at full opacity.
                sr.color = new Color(col.r * 0.8f, col.g * 0.8f, col.b * 0.8f, 1f);
            }

            // Ids are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            gone.Clear();
            foreach (var pair in live)
                if (!seen.Contains(pair.Key)) gone.Add(pair.Key);
            foreach (int id in gone)
            {
                var sr = live[id];
                live.Remove(id);
                // Renderers of drops that have left the list are disabled and returned to the
                // pool, not destroyed.
                sr.enabled = false;
                pool.Push(sr);
            }
        }
    }
}
