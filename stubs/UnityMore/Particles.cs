// Stand-in for Unity's particle system (UnityEngine.ParticleSystem and its modules), gradients and curves: settings are
// held and read back, play state and emitted counts are kept; no particle is simulated or drawn. Plain; not Unity's code.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds particle settings so that code can read them back. Play, Stop and Clear only flip
    /// flags and reset a counter, on this system or on every ParticleSystem that
    /// GetComponentsInChildren finds. Emit only adds to that counter, capped at main.maxParticles.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemSortMode { None = 0, OldestInFront = 2 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }

    public class AnimationCurve
    {
        /// <summary>
        /// Unity builds a two-key curve from these values, but here the arguments are dropped and
        /// the curve has no keys.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve();
    }

    public struct GradientColorKey
    {
        /// <summary>
        /// The colour and time are discarded, whereas Unity's key keeps both; GradientAlphaKey
        /// likewise drops its alpha and time.
        /// </summary>
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // Only the alpha keys are kept; the colour keys passed in are dropped, whereas Unity
            // stores them.
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public class ParticleSystem : Component
    {
        /// <summary>As in Unity, constantMax doubles as the constant and as the curve's multiplier.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() => constantMax = constant;
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            /// <summary>
            /// Only the multiplier is kept and the curve is dropped, unlike Unity, which stores the
            /// curve along with it.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() => constantMax = multiplier;

            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>As in Unity, colorMax doubles as the single colour.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() => colorMax = color;
            public MinMaxGradient(Gradient gradient) : this() => this.gradient = gradient;

            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float _time, short _count) : this()
            {
                time = _time;
                count = _count;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
        }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve gravityModifier { get; set; }
            public float startLifetimeMultiplier { get => startLifetime.constantMax; set => startLifetime = With(startLifetime, value); }
            public float startSpeedMultiplier { get => startSpeed.constantMax; set => startSpeed = With(startSpeed, value); }
            public float startSizeMultiplier { get => startSize.constantMax; set => startSize = With(startSize, value); }
        }

        public sealed class EmissionModule
        {
            Burst[] _bursts = Array.Empty<Burst>();

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
            public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set => rateOverTime = With(rateOverTime, value); }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constantMax; set => rateOverDistance = With(rateOverDistance, value); }
            public int burstCount => _bursts.Length;
            public void SetBursts(Burst[] bursts) => _bursts = (Burst[])bursts.Clone();

            public int GetBursts(Burst[] bursts)
            {
                var n = Math.Min(bursts.Length, _bursts.Length);
                Array.Copy(_bursts, bursts, n);
                return n;
            }
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Mesh mesh { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalX { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve orbitalZ { get; set; }
            public MinMaxCurve radial { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class InheritVelocityModule
        {
            public bool enabled { get; set; }
            public ParticleSystemInheritVelocityMode mode { get; set; }
            public float curveMultiplier { get; set; }
        }

        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
        }

        static MinMaxCurve With(MinMaxCurve c, float multiplier)
        {
            c.constantMax = multiplier;
            return c;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public InheritVelocityModule inheritVelocity { get; } = new InheritVelocityModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        /// <summary>Particles emitted by Emit since the last clear; none age, since none is simulated.</summary>
        public int particleCount { get; private set; }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.isPlaying = ps.isEmitting = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.isPlaying = ps.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) ps.particleCount = 0;
        }

        /// <summary>
        /// emitParams is ignored and no particle is created, whereas Unity places particles with
        /// the given position and velocity. Here only the count grows, so a count of zero or less
        /// changes nothing.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) =>
            particleCount = Math.Min(particleCount + Math.Max(count, 0), main.maxParticles);

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
    }
}
