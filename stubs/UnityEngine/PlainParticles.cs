// Stand-in for the engine's particle systems: plain data (modules store into the system), nothing is emitted, simulated or drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Circle = 10
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch
    }

    public enum ParticleSystemRenderSpace
    {
        View,
        World,
        Local
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();

        internal T Get<T>(string key, T fallback)
        {
            return values.TryGetValue(key, out object v) && v is T t ? t : fallback;
        }

        internal void Set(string key, object value)
        {
            values[key] = value;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public void Play()
        {
            Play(true);
        }

        /// <summary>
        /// Starting play does nothing in this stub and nothing records it, unlike Unity, where the
        /// system and, with withChildren, its child systems begin simulating and emitting.
        /// </summary>
        public void Play(bool withChildren)
        {
        }

        /// <summary>
        /// Stopping does nothing and both arguments are ignored, unlike Unity, which stops emission
        /// and, with StopEmittingAndClear, also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }

        // Nothing is simulated, so there are no particles to clear.
        public void Clear(bool withChildren)
        {
        }

        // Nothing is simulated: emitting adds no particles.
        public void Emit(int count)
        {
        }

        /// <summary>
        /// As with Emit(int), the given parameters and count produce no particles, while Unity
        /// emits count particles using the overrides set in emitParams.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MinMaxCurve
        {
            /// <summary>
            /// All three constructors drop their arguments and the struct holds no fields, so no
            /// constant, range or curve can be read back from it. Unity's MinMaxCurve stores them
            /// along with a matching mode. The implicit float conversion likewise keeps nothing.
            /// </summary>
            public MinMaxCurve(float constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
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

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        // Each module is a view: its properties read and write values kept in the system, under "module.property".
        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("main." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("main." + n, value);

            public float duration { get => Get(5f); set => Set(value); }
            public bool loop { get => Get(true); set => Set(value); }
            public bool prewarm { get => Get(false); set => Set(value); }
            public MinMaxCurve startLifetime { get => Get(new MinMaxCurve(5f)); set => Set(value); }
            public MinMaxCurve startSpeed { get => Get(new MinMaxCurve(5f)); set => Set(value); }
            public MinMaxCurve startSize { get => Get(new MinMaxCurve(1f)); set => Set(value); }
            public MinMaxCurve startRotation { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxGradient startColor { get => Get(new MinMaxGradient(Color.white)); set => Set(value); }
            public MinMaxCurve gravityModifier { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => Get(ParticleSystemSimulationSpace.Local); set => Set(value); }
            public ParticleSystemScalingMode scalingMode { get => Get(ParticleSystemScalingMode.Local); set => Set(value); }
            public int maxParticles { get => Get(1000); set => Set(value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("emission." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("emission." + n, value);

            public bool enabled { get => Get(true); set => Set(value); }
            public MinMaxCurve rateOverTime { get => Get(new MinMaxCurve(10f)); set => Set(value); }
            public MinMaxCurve rateOverDistance { get => Get(new MinMaxCurve(0f)); set => Set(value); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("shape." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("shape." + n, value);

            public ParticleSystemShapeType shapeType { get => Get(ParticleSystemShapeType.Cone); set => Set(value); }
            public float radius { get => Get(1f); set => Set(value); }
            public float radiusThickness { get => Get(1f); set => Set(value); }
            public Vector3 rotation { get => Get(Vector3.zero); set => Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("colorOverLifetime." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("colorOverLifetime." + n, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxGradient color { get => Get(new MinMaxGradient(Color.white)); set => Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("sizeOverLifetime." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("sizeOverLifetime." + n, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve size { get => Get(new MinMaxCurve(1f)); set => Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("velocityOverLifetime." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("velocityOverLifetime." + n, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public ParticleSystemSimulationSpace space { get => Get(ParticleSystemSimulationSpace.Local); set => Set(value); }
            public MinMaxCurve x { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxCurve y { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxCurve z { get => Get(new MinMaxCurve(0f)); set => Set(value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal LimitVelocityOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            private T Get<T>(T fallback, [CallerMemberName] string n = null) => ps.Get("limitVelocityOverLifetime." + n, fallback);
            private void Set(object value, [CallerMemberName] string n = null) => ps.Set("limitVelocityOverLifetime." + n, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve limit { get => Get(new MinMaxCurve(1f)); set => Set(value); }
            public float dampen { get => Get(0f); set => Set(value); }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
