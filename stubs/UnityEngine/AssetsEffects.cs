// Stand-in for Unity's particles, lights, animator and camera: they hold what is set and draw nothing.
namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum LightType { Spot, Directional, Point }

    public class ParticleSystemRenderer : Renderer { }

    // Unity's modules are structs that write through to their system; here they are the system's own objects, so a copy writes through the same way.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant, constant);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }
        // The modules are owned objects; a clone (whose fields still point at the original's) copies them on first use.
        public abstract class Module { internal ParticleSystem owner; internal Module Copy() => (Module)MemberwiseClone(); }
        public class MainModule : Module
        {
            public bool loop = true, playOnAwake = true; public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1; public MinMaxGradient startColor = Color.white;
        }
        public class EmissionModule : Module { public MinMaxCurve rateOverTime = 10; }
        public class ShapeModule : Module { public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25, radius = 1; }
        public class ColorOverLifetimeModule : Module { public bool enabled; public MinMaxGradient color = new Gradient(); }
        public class SizeOverLifetimeModule : Module { public bool enabled; public MinMaxCurve size = new(1, AnimationCurve.Linear(0, 0, 1, 1)); }
        MainModule mainModule; EmissionModule emissionModule; ShapeModule shapeModule; ColorOverLifetimeModule colorModule; SizeOverLifetimeModule sizeModule;
        T Own<T>(ref T m) where T : Module, new() { if (m == null || !ReferenceEquals(m.owner, this)) { m = m == null ? new T() : (T)m.Copy(); m.owner = this; } return m; }
        public MainModule main => Own(ref mainModule);
        public EmissionModule emission => Own(ref emissionModule);
        public ShapeModule shape => Own(ref shapeModule);
        public ColorOverLifetimeModule colorOverLifetime => Own(ref colorModule);
        public SizeOverLifetimeModule sizeOverLifetime => Own(ref sizeModule);
        [System.NonSerialized] bool playing;
        public bool isPlaying => playing;
        /// <summary>
        /// Play and Stop without arguments affect only this system here, whereas Unity's overloads
        /// default to withChildren true and also reach child systems.
        /// </summary>
        public void Play() => playing = true;
        public void Stop() => playing = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>(true)) child.playing = false;
        }
        // Unity's ParticleSystem requires its renderer, and plays on awake when its main module says so.
        internal override void Awaken() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); playing = main.playOnAwake; }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1, range = 10, spotAngle = 30;
    }

    public class Animator : Behaviour { }
    public class Camera : Behaviour { }
}
