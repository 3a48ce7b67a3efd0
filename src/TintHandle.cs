using System.Collections.Generic;
using UnityEngine;

namespace RainbowPotions;

/// <summary>
/// Per-instance tint state for one potion object: the materials, lights and
/// particle systems we shift, plus the originals needed to put everything
/// back. Capture once when the tint starts, then either tint to a solid
/// target or step through the rainbow.
/// </summary>
internal sealed class TintHandle
{
    /// <summary>One potion material colour property we found to be green.</summary>
    private struct MatEntry
    {
        public Material Mat;
        public string Prop;
        public Color Orig;
        public bool OnParticles;
    }

    /// <summary>
    /// A particle system's original colour-module state: startColor and,
    /// where enabled, colorOverLifetime, colorBySpeed and the trail colours.
    /// </summary>
    private struct PsEntry
    {
        public ParticleSystem Ps;
        public ParticleSystem.MinMaxGradient Start;
        public bool HasCol;
        public ParticleSystem.MinMaxGradient Col;
        public bool HasCbs;
        public ParticleSystem.MinMaxGradient Cbs;
        public bool HasTrail;
        public ParticleSystem.MinMaxGradient TrailLife;
        public ParticleSystem.MinMaxGradient TrailOver;
    }

    private readonly List<MatEntry> _mats = new List<MatEntry>();
    private readonly List<PsEntry> _ps = new List<PsEntry>();

    /// <summary>Lights under the potion carrying its green glow colour.</summary>
    private struct LightEntry
    {
        public Light Light;
        public Color Orig;
    }

    private readonly List<LightEntry> _lights = new List<LightEntry>();

    // Particle systems are only re-coloured on the first rainbow step;
    // cleared on every Apply/Restore so a fresh tint re-colours once.
    private bool _rainbowParticlesSet;

    /// <summary>
    /// Capture the tintable surfaces under a potion root: every renderer's
    /// materials (including inactive ones), keeping each colour property from
    /// Retint.ColorProps whose value is green, every particle system, and
    /// every green light.
    /// </summary>
    public static TintHandle Capture(GameObject root, bool log = false)
    {
        var h = new TintHandle();
        // A null root gives an empty handle, and every later call on it does nothing.
        if (root == null) return h;

        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats;
            // Renderer.materials hands back per-renderer material instances, so tinting them
            // leaves the shared assets alone. A renderer that throws while reading them is skipped
            // entirely.
            try { mats = r.materials; } catch { continue; }
            bool particles = r is ParticleSystemRenderer;
            foreach (Material mat in mats)
            {
                if (mat == null) continue;
                var found = new List<string>();
                foreach (string prop in Retint.ColorProps)
                {
                    if (!mat.HasProperty(prop)) continue;
                    Color c = mat.GetColor(prop);
                    if (!Retint.IsGreen(c)) continue;
                    // One entry per material and property, so a material with several green
                    // properties appears more than once.
                    h._mats.Add(new MatEntry { Mat = mat, Prop = prop, Orig = c, OnParticles = particles });
                    found.Add(prop);
                }
                // Logged for every non-null material, even one with no green property.
                if (log)
                    Plugin.Log.LogInfo("[potion material] renderer=" + r.name + " material=" + mat.name +
                        " shader=" + (mat.shader ? mat.shader.name : "?") + " tex=" + (mat.mainTexture ? mat.mainTexture.name : "none") +
                        " green=[" + string.Join(",", found) + "]");
            }
        }

        // Every particle system is kept, green or not, so Apply tints all of them.
        foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var e = new PsEntry { Ps = ps, Start = ps.main.startColor };
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            // Modules disabled at capture are never tinted or restored, even if they get enabled
            // later.
            if (col.enabled) { e.HasCol = true; e.Col = col.color; }
            ParticleSystem.ColorBySpeedModule cbs = ps.colorBySpeed;
            if (cbs.enabled) { e.HasCbs = true; e.Cbs = cbs.color; }
            ParticleSystem.TrailModule tr = ps.trails;
            if (tr.enabled) { e.HasTrail = true; e.TrailLife = tr.colorOverLifetime; e.TrailOver = tr.colorOverTrail; }
            h._ps.Add(e);
        }

        // Lights under the root carrying the potion's green glow colour.
        foreach (Light lt in root.GetComponentsInChildren<Light>(true))
        {
            if (Retint.IsGreen(lt.color))
                h._lights.Add(new LightEntry { Light = lt, Orig = lt.color });
        }
        return h;
    }

    /// <summary>Tint to one solid colour; no-op-safe.
    /// <paramref name="particles"/> false leaves the particle systems
    /// untouched.</summary>
    public void Apply(Color target, bool particles = true)
    {
        // Clearing this lets the next ApplyRainbow pick fresh particle colours.
        _rainbowParticlesSet = false;
        foreach (MatEntry e in _mats)
            if (e.Mat != null) e.Mat.SetColor(e.Prop, Retint.Shift(e.Orig, target));
        foreach (LightEntry le in _lights)
            if (le.Light != null) le.Light.color = Retint.Shift(le.Orig, target);
        // Particle systems keep whatever colours they already had, including those from an earlier
        // rainbow step.
        if (!particles) return;
        foreach (PsEntry e in _ps)
        {
            if (e.Ps == null) continue;
            // Module structs write through to their particle system, so setting a field on the
            // local copy takes effect.
            ParticleSystem.MainModule main = e.Ps.main;
            main.startColor = Retint.ShiftGradient(e.Start, target);
            if (e.HasCol) { ParticleSystem.ColorOverLifetimeModule m = e.Ps.colorOverLifetime; m.color = Retint.ShiftGradient(e.Col, target); }
            if (e.HasCbs) { ParticleSystem.ColorBySpeedModule m = e.Ps.colorBySpeed; m.color = Retint.ShiftGradient(e.Cbs, target); }
            if (e.HasTrail) { ParticleSystem.TrailModule m = e.Ps.trails; m.colorOverLifetime = Retint.ShiftGradient(e.TrailLife, target); m.colorOverTrail = Retint.ShiftGradient(e.TrailOver, target); }
        }
    }

    /// <summary>Repaint with the rainbow's current colour: materials on
    /// particle renderers are shifted toward white, other materials and the
    /// lights toward the current colour. On the first step after a fresh
    /// tint, particle systems get a random rainbow start colour (keeping the
    /// original alpha) and their other colour modules are shifted toward
    /// white.</summary>
    public void ApplyRainbow(Color now)
    {
        foreach (MatEntry e in _mats)
            if (e.Mat != null)
                e.Mat.SetColor(e.Prop, e.OnParticles ? Retint.Shift(e.Orig, Color.white) : Retint.Shift(e.Orig, now));
        foreach (LightEntry le in _lights)
            if (le.Light != null) le.Light.color = Retint.Shift(le.Orig, now);
        // From here on runs once per tint, so particles keep one random colour instead of being
        // re-randomised every frame.
        if (_rainbowParticlesSet) return;
        _rainbowParticlesSet = true;
        foreach (PsEntry e in _ps)
        {
            if (e.Ps == null) continue;
            // Keep the original opacity. A single colour uses its own alpha and two colours use
            // the max colour's alpha. Gradient modes fall back to fully opaque.
            float a = e.Start.mode == ParticleSystemGradientMode.Color ? e.Start.color.a
                : e.Start.mode == ParticleSystemGradientMode.TwoColors ? e.Start.colorMax.a
                : 1f;
            ParticleSystem.MainModule main = e.Ps.main;
            main.startColor = Rainbow.RandomGradient(a);
            if (e.HasCol) { ParticleSystem.ColorOverLifetimeModule m = e.Ps.colorOverLifetime; m.color = Retint.ShiftGradient(e.Col, Color.white); }
            if (e.HasCbs) { ParticleSystem.ColorBySpeedModule m = e.Ps.colorBySpeed; m.color = Retint.ShiftGradient(e.Cbs, Color.white); }
            if (e.HasTrail) { ParticleSystem.TrailModule m = e.Ps.trails; m.colorOverLifetime = Retint.ShiftGradient(e.TrailLife, Color.white); m.colorOverTrail = Retint.ShiftGradient(e.TrailOver, Color.white); }
        }
    }

    /// <summary>Put every captured surface back to its original colour.</summary>
    public void Restore()
    {
        // Cleared so a rainbow started after restoring randomises the particles again.
        _rainbowParticlesSet = false;
        foreach (MatEntry e in _mats) if (e.Mat != null) e.Mat.SetColor(e.Prop, e.Orig);
        foreach (LightEntry le in _lights) if (le.Light != null) le.Light.color = le.Orig;
        foreach (PsEntry e in _ps)
        {
            if (e.Ps == null) continue;
            ParticleSystem.MainModule main = e.Ps.main;
            main.startColor = e.Start;
            if (e.HasCol) { ParticleSystem.ColorOverLifetimeModule m = e.Ps.colorOverLifetime; m.color = e.Col; }
            if (e.HasCbs) { ParticleSystem.ColorBySpeedModule m = e.Ps.colorBySpeed; m.color = e.Cbs; }
            if (e.HasTrail) { ParticleSystem.TrailModule m = e.Ps.trails; m.colorOverLifetime = e.TrailLife; m.colorOverTrail = e.TrailOver; }
        }
    }
}
