using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RainbowPotions {
    // Remap saturated greens in effects to the upgrade's colour.
    internal static class Retint
    {
        // Shift green UI graphics, sprites and material colours under root toward the target.
        public static void ShiftLive(GameObject root, Color target)
        {
            if (root == null) return;
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true)) {
                if (IsGreen(g.color)) g.color = Shift(g.color, target);
                // Text colour can live on the material instead. A graphic with green gets its own
                // copy first, so a material it shares with other graphics is left as it is.
                Material? m = g.materialForRendering;
                if (HasGreen(m) && !GraphicCopies.Contains(m!)) { g.material = m = new Material(m); GraphicCopies.Add(m); }
                if (m != null) ShiftMaterialLive(m, target);
            }
            // Plain 2D renderers the same way.
            foreach (SpriteRenderer sr in root.GetComponentsInChildren<SpriteRenderer>(true))
                if (IsGreen(sr.color)) sr.color = Shift(sr.color, target);
            // Material colours for non-UI text and effects, in every slot. .materials instantiates
            // the renderer's own copies on first access, so only a renderer with green gets them.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) {
                // Sprites were recoloured above, and particle renderers are left out of this
                // material pass.
                if (r is SpriteRenderer || r is ParticleSystemRenderer) continue;
                if (!Array.Exists(r.sharedMaterials, HasGreen)) continue;
                foreach (Material m in r.materials) if (m != null) ShiftMaterialLive(m, target);
            }
        }

        // The copies that graphics were given above.
        private static readonly HashSet<Material> GraphicCopies = new();

        private static bool HasGreen(Material? m) =>
            m != null && Array.Exists(ColorProps, p => m.HasProperty(p) && IsGreen(m.GetColor(p)));

        // Colour properties the effects may use.
        internal static readonly string[] ColorProps = [
            "_Color", "_BaseColor", "_TintColor", "_EmissionColor",
            "_Tint", "_MainColor", "_Albedo", "_FresnelColor", "_RimColor"];

        private static void ShiftMaterialLive(Material m, Color target)
        {
            foreach (string p in ColorProps)
                if (m.HasProperty(p)) {
                    Color c = m.GetColor(p);
                    if (IsGreen(c)) m.SetColor(p, Shift(c, target));
                }
        }

        public static TintHandle Hierarchy(GameObject root, Color target, bool logMaterials = false)
        {
            var h = TintHandle.Capture(root, logMaterials); h.Apply(target, true);
            return h;
        }

        internal static ParticleSystem.MinMaxGradient ShiftGradient(ParticleSystem.MinMaxGradient g, Color target) {
            switch (g.mode) {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(ShiftIfGreen(g.color, target));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        ShiftIfGreen(g.colorMin, target), ShiftIfGreen(g.colorMax, target));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(g.gradient, target));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        ShiftGradient(g.gradientMin, target), ShiftGradient(g.gradientMax, target));
                case ParticleSystemGradientMode.RandomColor:
                    // The gradient constructor sets Gradient mode, so RandomColor has to be
                    // restored.
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(g.gradient, target)) { mode = ParticleSystemGradientMode.RandomColor };
                // Curve-based or other modes are returned unchanged.
                default: return g;
            }
        }

        // Shift the green keys of a gradient.
        private static Gradient? ShiftGradient(Gradient? src, Color target) {
            if (src == null) return null;
            var keys = src.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = ShiftIfGreen(keys[i].color, target);
            // Alpha keys and blend mode are copied unchanged.
            var g = new Gradient(); g.SetKeys(keys, src.alphaKeys); g.mode = src.mode;
            return g;
        }
        /// <summary>
        /// Hue runs 0..1, so this is about 68° to 173°.
        /// </summary>
        private const float HueMin = 0.19f, HueMax = 0.48f;
        private const float MinSat = 0.18f;    // Ignore desaturated greens (white-grey highlights, outlines).
        public static bool IsGreen(Color c)
        {
            // HDR colours are scaled down by their largest component before HSV, so (0, 4, 0) is
            // judged as (0, 1, 0).
            float m = Mathf.Max(1f, c.maxColorComponent);
            Color.RGBToHSV(new Color(c.r / m, c.g / m, c.b / m, c.a), out float h, out float s, out float v);
            // v > 0.05 keeps near-black out.
            return s >= MinSat && v > 0.05f && h >= HueMin && h <= HueMax;
        }

        // Move a colour's hue to the target's; its saturation and value are scaled by the target's.
        // HDR intensity and alpha are kept.
        public static Color Shift(Color c, Color target)
        {
            float m = Mathf.Max(1f, c.maxColorComponent);
            Color src = new Color(c.r / m, c.g / m, c.b / m, c.a);
            Color.RGBToHSV(src, out float _, out float s, out float v);

            Color.RGBToHSV(target, out float th, out float ts, out float tv);
            // A target saturation of 0.8 keeps the source saturation. For example, s 0.9 with ts
            // 0.4 gives 0.45.
            float ns = Mathf.Clamp01(s * (ts / 0.8f));
            // Value is scaled by at least 0.55, so a dark target cannot black out the effect. For
            // example, v 1 with tv 0.2 gives 0.55.
            float nv = Mathf.Clamp01(v * Mathf.Max(tv, 0.55f));

            Color outC = Color.HSVToRGB(th, ns, nv);
            // Multiplying back by m restores the HDR intensity removed above.
            outC.r *= m; outC.g *= m; outC.b *= m;
            outC.a = c.a;
            return outC;
        }
        internal static Color ShiftIfGreen(Color c, Color target) => IsGreen(c) ? Shift(c, target) : c;
    }
}
