using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Short effects made of Debris pieces that fade and remove themselves. Visual only: they read no simulation
    /// state and use VisualRandom, so calling them from the deterministic tick is safe.
    /// </summary>
    internal static class IceVisuals
    {
        private static readonly Color Water = new Color(0.78f, 0.92f, 1f, 0.85f);
        private static readonly Color Ice = new Color(0.78f, 0.93f, 1f, 0.95f);

        /// <summary>A small splash at a point on the water line: drops thrown up and out, and a widening ripple.</summary>
        public static void Splash(Vector3 at, int sortingLayerId, int sortingOrder)
        {
            int count = 4 + (int)VisualRandom.Range(0f, 4.99f);
            for (int i = 0; i < count; i++)
            {
                // The pieces get no SplashY, so they never splash again themselves.
                bool round = i % 2 == 0;
                Debris d = Debris.Spawn(round ? IceArt.Dot : IceArt.Drop, at, VisualRandom.Range(0.07f, 0.14f),
                    Water, sortingLayerId, sortingOrder);
                d.Velocity = new Vector2(VisualRandom.Range(-2.2f, 2.2f), VisualRandom.Range(2.5f, 5.5f));
                d.Gravity = 18f;
                d.Stretch = round;
                d.MaxLife = VisualRandom.Range(0.35f, 0.55f);
                d.FadeStart = 0.5f;
            }
            // A thin flat line that GrowX widens reads as a ripple.
            Debris ripple = Debris.Spawn(IceArt.Pixel, at, 1f, new Color(0.85f, 0.95f, 1f, 0.7f), sortingLayerId, sortingOrder);
            ripple.transform.localScale = new Vector3(0.25f, 0.04f, 1f);
            ripple.GrowX = 4f;
            ripple.MaxLife = 0.35f;
        }

        /// <summary>
        /// Camera shake of the given strength: the main camera jitters by about amount, fading out, and comes back
        /// to rest. With no camera it does nothing.
        /// </summary>
        public static void ShakeCamera(float amount)
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            CameraShake shake = camera.GetComponent<CameraShake>();
            if (shake == null)
            {
                shake = camera.gameObject.AddComponent<CameraShake>();
            }
            shake.Add(amount);
        }

        /// <summary>
        /// An icy burst over the rectangle center ± size/2, turned by angle degrees: a pale flash, a row of ice
        /// splinters popping up across its width, and a little mist.
        /// </summary>
        public static void FreezeBurst(Vector3 center, Vector2 size, int sortingLayerId, int sortingOrder, float angle)
        {
            Quaternion turn = Quaternion.Euler(0f, 0f, angle);
            Vector2 along = turn * Vector3.right;
            Vector2 up = turn * Vector3.up;

            Debris flash = Debris.Spawn(IceArt.Glow, center, 1f, new Color(0.85f, 0.96f, 1f, 0.7f), sortingLayerId, sortingOrder);
            flash.transform.localScale = new Vector3(size.x * 1.3f, size.y * 2.5f, 1f);
            flash.transform.rotation = turn;
            flash.MaxLife = 0.4f;
            flash.FadeStart = 0.2f;

            int count = Mathf.Clamp(Mathf.RoundToInt(size.x * 3f), 3, 16);
            for (int i = 0; i < count; i++)
            {
                float x = ((i + 0.5f) / count - 0.5f) * size.x + VisualRandom.Range(-0.1f, 0.1f);
                Vector2 at = (Vector2)center + along * x + up * VisualRandom.Range(-0.2f, 0.2f) * size.y;
                Debris shard = Debris.Spawn(IceArt.Shard, at, VisualRandom.Range(0.25f, 0.45f), Ice, sortingLayerId, sortingOrder + 1);
                shard.transform.rotation = Quaternion.Euler(0f, 0f, angle + VisualRandom.Range(-25f, 25f));
                shard.PopIn = 0.1f;
                shard.Velocity = up * VisualRandom.Range(0.2f, 0.8f);
                shard.Drag = 3f;
                shard.MaxLife = VisualRandom.Range(0.6f, 0.9f);
                shard.FadeStart = 0.6f;
            }

            for (int i = 0; i < 3; i++)
            {
                Vector2 at = (Vector2)center + along * VisualRandom.Range(-0.4f, 0.4f) * size.x;
                Debris mist = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(0.4f, 0.7f), new Color(0.9f, 0.97f, 1f, 0.4f),
                    sortingLayerId, sortingOrder);
                mist.Velocity = up * VisualRandom.Range(0.3f, 0.7f) + VisualRandom.InsideUnitCircle() * 0.2f;
                mist.Growth = 1.2f;
                mist.MaxLife = 0.7f;
                mist.FadeIn = 0.1f;
            }
        }
    }

    /// <summary>Looks only: moves its camera by a random offset each frame, fading out, and takes it off again.</summary>
    internal sealed class CameraShake : MonoBehaviour
    {
        private const float Duration = 0.35f;

        private Vector3 offset;
        private float strength;
        private float left;

        /// <summary>A new shake starts at full length; a weaker one does not cut a stronger one short.</summary>
        public void Add(float amount)
        {
            strength = Mathf.Max(strength * left / Duration, amount);
            left = Duration;
        }

        private void LateUpdate()
        {
            transform.position -= offset;
            offset = Vector3.zero;
            if (left <= 0f)
            {
                return;
            }
            left -= Time.deltaTime;
            float angle = VisualRandom.Range(0f, 2f * Mathf.PI);
            offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (strength * Mathf.Clamp01(left / Duration));
            transform.position += offset;
        }
    }
}
