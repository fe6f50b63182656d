using System.Collections.Generic;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// White sprites drawn into textures (the callers tint them) and the easing curves of the
    /// wheel and the motion tween. Each sprite is made once and reused.
    /// </summary>
    internal static class UiUtil
    {
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        /// <summary>A filled circle with an antialiased edge, transparent outside.</summary>
        public static Sprite Circle(int size)
        {
            return Make("circle" + size, size, (d, r) => Mathf.Clamp01(r - d + 0.5f));
        }

        /// <summary>A soft radial glow, full at the centre and fading to clear at the edge.</summary>
        public static Sprite Glow()
        {
            return Make("glow", 128, (d, r) => { float k = Mathf.Clamp01(1f - d / r); return k * k; });
        }

        /// <summary>A thin ring whose thickness is 6% of the radius.</summary>
        public static Sprite Ring()
        {
            return Make("ring", 256, (d, r) => Mathf.Clamp01(r * 0.03f - Mathf.Abs(d - r * 0.97f) + 0.5f));
        }

        /// <summary>A triangle pointing down, the pointer above the selected slot.</summary>
        public static Sprite Triangle(int size)
        {
            return Make("triangle" + size, size, (x, y) =>
            {
                // Pixel rows run from the bottom: the apex is at the bottom centre, the base on top.
                float halfWidth = y * 0.5f;
                return Mathf.Clamp01(halfWidth - Mathf.Abs(x - size * 0.5f) + 0.5f);
            }, false);
        }

        /// <summary>Slows to a stop: 0 at 0, 1 at 1. t is clamped to 0..1.</summary>
        public static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return 1f - u * u * u;
        }

        /// <summary>
        /// Like EaseOutCubic but overshoots past 1 before it settles at 1. t is clamped to 0..1.
        /// </summary>
        public static float EaseOutBack(float t)
        {
            const float c1 = 1.70158f, c3 = c1 + 1f;
            t = Mathf.Clamp01(t) - 1f;
            return 1f + c3 * t * t * t + c1 * t * t;
        }

        /// <summary>
        /// Builds a white sprite whose alpha comes from shape: for radial shapes (distance from the
        /// centre, radius), otherwise (pixel x, pixel y), both at the pixel centre.
        /// </summary>
        private static Sprite Make(string key, int size, System.Func<float, float, float> shape, bool radial = true)
        {
            if (_sprites.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[size * size];
            float radius = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float alpha = radial ? shape(new Vector2(px - radius, py - radius).magnitude, radius - 1f) : shape(px, py);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            tex.SetPixels(pixels);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            _sprites[key] = sprite;
            return sprite;
        }
    }
}
