/*
 * Produces rainbow colours: ColorAt gives a hue that cycles with time for a per-object offset, and
 * RandomGradient gives a fixed hue sweep that particle systems sample at random. RainbowCycler is
 * added to an object by Attach, captures a TintHandle, and applies the cycling colour each frame
 * until its time runs out.
 */
using UnityEngine;

namespace RainbowPotions {
    internal static class Rainbow {
        public static Color ColorAt(float time, float offset) {
            // For example, at time 2 with offset 0.5, 0.7 + 0.5 = 1.2, and 1.2 % 1 gives a hue of
            // 0.2.
            float h = (time * 0.35f + offset) % 1f; // Full cycle every ~3 seconds.
            // C# % keeps the sign of the left side, so a negative time or offset is wrapped back
            // into 0..1.
            if (h < 0f) h += 1f;
            return Color.HSVToRGB(h, 0.85f, 1f);
        }

        // A fixed hue sweep gives the same spread every time; particles pick a random colour from it.
        public static ParticleSystem.MinMaxGradient RandomGradient(float alpha)
        {
            var g = new Gradient();
            var keys = new GradientColorKey[7];
            for (int i = 0; i < keys.Length; i++) {
                float f = (float)i / (keys.Length - 1);
                // Hues run from 0 to 0.9 in steps of 0.15, stopping short of 1 so the red at the
                // start is not repeated at the end.
                keys[i] = new GradientColorKey(Color.HSVToRGB(f * 0.9f, 0.85f, 1f), f);
            }
            g.SetKeys(keys, [new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f)]);
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }
    }

    // Cycles the rainbow colour over an object for a limited time.
    internal class RainbowCycler : MonoBehaviour {
        private TintHandle? _handle;
        private float _until;
        private float _offset;

        public static void Attach(GameObject go, float seconds)
        {
            // Returns early when a cycler is already present, so repeated calls neither stack
            // components nor extend the time.
            if (go == null || go.GetComponent<RainbowCycler>() != null) return;
            var c = go.AddComponent<RainbowCycler>();
            c._handle = TintHandle.Capture(go);
            c._until = Time.time + seconds;
            c._offset = Random.value;
            c._handle.ApplyRainbow(Rainbow.ColorAt(Time.time, c._offset));
        }

        private void Update()
        {
            // Disabling only stops updates; nothing here restores the materials, so the last
            // rainbow colour stays applied.
            if (Time.time > _until || _handle == null) { enabled = false; return; }
            _handle.ApplyRainbow(Rainbow.ColorAt(Time.time, _offset));
        }
    }
}
