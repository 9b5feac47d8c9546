// Stand-in for Unity's particle system: it keeps the module values set on it and whether it plays;
// nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public Color colorMin, colorMax;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        internal sealed class Values
        {
            public bool loop = true, playOnAwake = true, shapeOn, noiseOn, colorOn, sizeOn;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f, strength = 1f, scrollSpeed, size = 1f;
            public MinMaxGradient startColor, color;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public float gravityModifier, angle = 25f, radius = 1f, frequency = 0.5f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 rotation;
        }

        internal readonly Values values = new Values();
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored and only the flag clears, whereas in Unity withChildren also
        /// stops child systems and StopEmittingAndClear removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public MainModule main => new MainModule(values);
        public EmissionModule emission => new EmissionModule(values);
        public ShapeModule shape => new ShapeModule(values);
        public NoiseModule noise => new NoiseModule(values);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(values);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(values);

        // Modules are views that write through to the system, as in the engine.
        public struct MainModule
        {
            readonly Values v;
            internal MainModule(Values v) { this.v = v; }
            public bool loop { get => v.loop; set => v.loop = value; }
            public bool playOnAwake { get => v.playOnAwake; set => v.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => v.startLifetime; set => v.startLifetime = value; }
            public MinMaxCurve startSpeed { get => v.startSpeed; set => v.startSpeed = value; }
            public MinMaxCurve startSize { get => v.startSize; set => v.startSize = value; }
            public MinMaxGradient startColor { get => v.startColor; set => v.startColor = value; }
            public int maxParticles { get => v.maxParticles; set => v.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => v.simulationSpace; set => v.simulationSpace = value; }
            /// <summary>
            /// The setter keeps only constantMax, so a range or curve set here reads back as one
            /// constant; Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => v.gravityModifier; set => v.gravityModifier = value.constantMax; }
        }

        public struct EmissionModule
        {
            readonly Values v;
            internal EmissionModule(Values v) { this.v = v; }
            public MinMaxCurve rateOverTime { get => v.rateOverTime; set => v.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly Values v;
            internal ShapeModule(Values v) { this.v = v; }
            public bool enabled { get => v.shapeOn; set => v.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => v.shapeType; set => v.shapeType = value; }
            public float angle { get => v.angle; set => v.angle = value; }
            public float radius { get => v.radius; set => v.radius = value; }
            public Vector3 rotation { get => v.rotation; set => v.rotation = value; }
        }

        public struct NoiseModule
        {
            readonly Values v;
            internal NoiseModule(Values v) { this.v = v; }
            public bool enabled { get => v.noiseOn; set => v.noiseOn = value; }
            public MinMaxCurve strength { get => v.strength; set => v.strength = value; }
            public float frequency { get => v.frequency; set => v.frequency = value; }
            public MinMaxCurve scrollSpeed { get => v.scrollSpeed; set => v.scrollSpeed = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Values v;
            internal ColorOverLifetimeModule(Values v) { this.v = v; }
            public bool enabled { get => v.colorOn; set => v.colorOn = value; }
            public MinMaxGradient color { get => v.color; set => v.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Values v;
            internal SizeOverLifetimeModule(Values v) { this.v = v; }
            public bool enabled { get => v.sizeOn; set => v.sizeOn = value; }
            public MinMaxCurve size { get => v.size; set => v.size = value; }
        }
    }
}
