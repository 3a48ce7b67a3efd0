// Stand-in for the engine's rendering data (materials, renderers, lights, particle colours, UI graphics): data only, no pixels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>The shader with that name; here every name exists and is made on first use.</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out Shader s) || !s) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object, ICloneable
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            foreach (KeyValuePair<string, Color> p in source._colors) _colors[p.Key] = p.Value;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>True only for the colour properties this material has been given.</summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => _colors[name] = value;

        object ICloneable.Clone() => new Material(this) { name = name + "(Clone)" };
    }

    public class Renderer : Component
    {
        private Material[] _shared = Array.Empty<Material>();
        // The copies this renderer made for itself; a clone made by Instantiate starts without any.
        [NonSerialized] private List<Material> _own;

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set => _shared = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set
            {
                if (_shared.Length == 0) _shared = new Material[1];
                _shared[0] = value;
            }
        }

        /// <summary>This renderer's own copies of its materials, made on first access and kept.</summary>
        public Material[] materials
        {
            get
            {
                _own ??= new List<Material>();
                for (int i = 0; i < _shared.Length; i++)
                {
                    Material m = _shared[i];
                    if (m == null || _own.Exists(o => ReferenceEquals(o, m))) continue;
                    Material copy = new Material(m) { name = m.name + " (Instance)" };
                    _own.Add(copy);
                    _shared[i] = copy;
                }
                return (Material[])_shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get
            {
                Material[] all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        /// <summary>A copy of the colour keys, sorted by time.</summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colors.Clone();
            set => _colors = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphas.Clone();
            set => _alphas = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (_colors.Length > 0)
            {
                int i = Find(_colors.Length, k => _colors[k].time, time, out float f);
                c = f <= 0f ? _colors[i].color : Color.Lerp(_colors[i].color, _colors[i + 1].color, f);
            }
            float a = 1f;
            if (_alphas.Length > 0)
            {
                int i = Find(_alphas.Length, k => _alphas[k].time, time, out float f);
                a = f <= 0f ? _alphas[i].alpha : Mathf.Lerp(_alphas[i].alpha, _alphas[i + 1].alpha, f);
            }
            c.a = a;
            return c;
        }

        internal Gradient Copy() => new Gradient { _colors = _colors, _alphas = _alphas, mode = mode };

        // The key to read at time (f > 0: blend toward the next one by f).
        private int Find(int count, Func<int, float> timeOf, float time, out float f)
        {
            f = 0f;
            if (time <= timeOf(0)) return 0;
            if (time >= timeOf(count - 1)) return count - 1;
            int i = 0;
            while (timeOf(i + 1) < time) i++;
            if (mode == GradientMode.Fixed) return i + 1;
            // PerceptualBlend takes this same linear blend as Blend here, unlike Unity, which
            // blends that mode in a perceptual colour space.
            f = Mathf.InverseLerp(timeOf(i), timeOf(i + 1), time);
            return i;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            // OrderBy is stable, so keys at the same time keep their order.
            return keys == null ? Array.Empty<T>() : keys.OrderBy(timeOf).ToArray();
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = Color.white;
        private bool _colEnabled;
        private MinMaxGradient _col = new MinMaxGradient(new Gradient());
        private bool _cbsEnabled;
        private MinMaxGradient _cbs = new MinMaxGradient(new Gradient());
        private bool _trailsEnabled;
        private MinMaxGradient _trailLife = Color.white;
        private MinMaxGradient _trailOver = Color.white;
        [NonSerialized] private bool _playing;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);

        /// <summary>
        /// Stays true from Play until Stop, or until the object is no longer active in the
        /// hierarchy, because nothing here runs time; in Unity a system that does not loop stops
        /// playing on its own once its duration has passed and its particles have died.
        /// </summary>
        public bool isPlaying => _playing && this && gameObject.activeInHierarchy;

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = true;
        }

        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = false;
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Module structs hold their system and read and write its fields; gradients go in and out as copies.
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor.Copy(); set => _ps._startColor = value.Copy(); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._colEnabled; set => _ps._colEnabled = value; }
            public MinMaxGradient color { get => _ps._col.Copy(); set => _ps._col = value.Copy(); }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem _ps;
            internal ColorBySpeedModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._cbsEnabled; set => _ps._cbsEnabled = value; }
            public MinMaxGradient color { get => _ps._cbs.Copy(); set => _ps._cbs = value.Copy(); }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _ps;
            internal TrailModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._trailsEnabled; set => _ps._trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => _ps._trailLife.Copy(); set => _ps._trailLife = value.Copy(); }
            public MinMaxGradient colorOverTrail { get => _ps._trailOver.Copy(); set => _ps._trailOver = value.Copy(); }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = Color.black;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            internal MinMaxGradient Copy()
            {
                MinMaxGradient g = this;
                g.gradientMin = gradientMin?.Copy();
                g.gradientMax = gradientMax?.Copy();
                return g;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// Stays null until something assigns it, unlike Unity, whose getter falls back to a
        /// default UI material when none has been set; materialForRendering is null in that case
        /// too.
        /// </summary>
        public Material material { get; set; }

        /// <summary>The material the graphic draws with: its own, or null when it has none.</summary>
        public Material materialForRendering => material;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
