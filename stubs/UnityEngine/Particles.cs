// Stand-in for the engine's particle system: a component that keeps its settings (modules are small structs
// writing through to it), its play state and the particles placed with SetParticles. While playing it emits
// plainly at its rate (at its position, with its start lifetime, size and colour) and ages its particles each
// frame; Simulate does the same over the given time. No physics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ, Rotation, Velocity, Speed, Custom1X }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>A value that is a constant or lies between two constants.</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constantMax = constant; constantMin = 0f; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Curves are not kept in this stub, so the time argument has no effect. Unity
            /// evaluates curve modes at the given time.
            /// </summary>
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.TwoConstants ? constantMax : constant;
        }

        /// <summary>A colour that is one colour or lies between two.</summary>
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = colorMax = color; colorMin = default; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem m_Ps;
            internal MainModule(ParticleSystem ps) { m_Ps = ps; }
            public float duration { get => m_Ps.m_Duration; set => m_Ps.m_Duration = value; }
            public bool loop { get => m_Ps.m_Loop; set => m_Ps.m_Loop = value; }
            public bool playOnAwake { get => m_Ps.m_PlayOnAwake; set => m_Ps.m_PlayOnAwake = value; }
            public int maxParticles { get => m_Ps.m_MaxParticles; set => m_Ps.m_MaxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => m_Ps.m_Culling; set => m_Ps.m_Culling = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_Ps.m_Space; set => m_Ps.m_Space = value; }
            public MinMaxGradient startColor { get => m_Ps.m_StartColor; set => m_Ps.m_StartColor = value; }
            public MinMaxCurve startLifetime { get => m_Ps.m_StartLifetime; set => m_Ps.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => m_Ps.m_StartSpeed; set => m_Ps.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => m_Ps.m_StartSize; set => m_Ps.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => m_Ps.m_Gravity; set => m_Ps.m_Gravity = value; }
            public bool prewarm { get => m_Ps.m_Prewarm; set => m_Ps.m_Prewarm = value; }
        }

        /// <summary>A module that is only switched on or off here.</summary>
        public struct EmissionModule
        {
            readonly ParticleSystem m_Ps;
            internal EmissionModule(ParticleSystem ps) { m_Ps = ps; }
            public bool enabled { get => m_Ps.Flag("emission"); set => m_Ps.m_Flags["emission"] = value; }
        }
        public struct ShapeModule { readonly ParticleSystem m_Ps; internal ShapeModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("shape"); set => m_Ps.m_Flags["shape"] = value; } }
        public struct CollisionModule { readonly ParticleSystem m_Ps; internal CollisionModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("collision"); set => m_Ps.m_Flags["collision"] = value; } }
        public struct LightsModule { readonly ParticleSystem m_Ps; internal LightsModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("lights"); set => m_Ps.m_Flags["lights"] = value; } }
        public struct TrailModule { readonly ParticleSystem m_Ps; internal TrailModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("trails"); set => m_Ps.m_Flags["trails"] = value; } }
        public struct ExternalForcesModule { readonly ParticleSystem m_Ps; internal ExternalForcesModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("externalForces"); set => m_Ps.m_Flags["externalForces"] = value; } }
        public struct TriggerModule { readonly ParticleSystem m_Ps; internal TriggerModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("trigger"); set => m_Ps.m_Flags["trigger"] = value; } }
        public struct SubEmittersModule { readonly ParticleSystem m_Ps; internal SubEmittersModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("subEmitters"); set => m_Ps.m_Flags["subEmitters"] = value; } }
        public struct NoiseModule { readonly ParticleSystem m_Ps; internal NoiseModule(ParticleSystem ps) { m_Ps = ps; } public bool enabled { get => m_Ps.Flag("noise"); set => m_Ps.m_Flags["noise"] = value; } }

        float m_Duration = 5f, m_Speed = 1f, m_Time;
        bool m_Loop = true, m_PlayOnAwake = true, m_Prewarm, m_Playing, m_Paused, m_Emitting;
        int m_MaxParticles = 1000;
        ParticleSystemCullingMode m_Culling = ParticleSystemCullingMode.Automatic;
        ParticleSystemSimulationSpace m_Space = ParticleSystemSimulationSpace.Local;
        MinMaxGradient m_StartColor = new Color(1f, 1f, 1f, 1f);
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_Gravity = 0f, m_Rate = 10f;
        Dictionary<string, bool> m_Flags = new Dictionary<string, bool> { ["emission"] = true, ["shape"] = true };
        List<Particle> m_Particles = new List<Particle>();
        float m_Owed;
        static readonly List<ParticleSystem> s_all = new List<ParticleSystem>();

        bool Flag(string module) => m_Flags.TryGetValue(module, out bool on) && on;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public int particleCount => m_Particles.Count;
        public float time { get => m_Time; set => m_Time = value; }
        /// <summary>
        /// withChildren is ignored in this stub. Unity also treats the system as alive while any of
        /// its child systems is still alive.
        /// </summary>
        public bool IsAlive(bool withChildren = true) => isPlaying || m_Particles.Count > 0;

        internal override void OnAttached()
        {
            // fresh lists for a clone; a system set to play on awake starts playing
            m_Flags = new Dictionary<string, bool>(m_Flags);
            m_Particles = new List<Particle>(m_Particles);
            if (m_PlayOnAwake && gameObject.activeInHierarchy) { m_Playing = true; m_Emitting = true; }
            s_all.Add(this);
        }

        /// <summary>One frame: every live, unpaused system in an active object steps by the frame's time.</summary>
        internal static void StepAll(float dt)
        {
            s_all.RemoveAll(s => s == null);
            foreach (var s in s_all.ToArray()) if (!s.m_Paused && (s.m_Playing || s.m_Particles.Count > 0) && s.gameObject.activeInHierarchy) s.Step(dt * s.m_Speed, s.m_Emitting);
        }

        // Ages the particles by t seconds, then emits at the rate while emitting (a non-looping system stops
        // emitting after its duration).
        void Step(float t, bool emit)
        {
            m_Time += t;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= t;
                p.position += p.velocity * t;
                if (p.remainingLifetime <= 0f) m_Particles.RemoveAt(i); else m_Particles[i] = p;
            }
            if (!emit || !Flag("emission")) return;
            if (!m_Loop && m_Time >= m_Duration) { m_Emitting = false; m_Playing = m_Particles.Count > 0; return; }
            // The rate is fixed at 10 per second in this stub, because EmissionModule exposes only
            // enabled. Unity sets the rate through rateOverTime and also emits bursts.
            for (m_Owed += m_Rate.Evaluate(m_Time) * t; m_Owed >= 1f; m_Owed -= 1f)
            {
                if (m_Particles.Count >= m_MaxParticles) continue;
                float life = m_StartLifetime.Evaluate(m_Time), size = m_StartSize.Evaluate(m_Time);
                // Particles emitted by this stub get zero velocity and no rotation, and the
                // maximum of any two-constant start value. Gravity, shape, prewarm and culling
                // settings have no effect. Unity launches particles at startSpeed along the
                // shape's direction, applies gravityModifier, and draws random values between two
                // constants for each particle.
                m_Particles.Add(new Particle { position = m_Space == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    remainingLifetime = life, startLifetime = life, startSize = size, startSize3D = Vector3.one * size, startColor = m_StartColor.color, randomSeed = (uint)m_Particles.Count });
            }
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.m_Playing = true; s.m_Paused = false; s.m_Emitting = true; } }
        public void Pause(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.m_Paused = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.m_Playing = false; s.m_Paused = false; s.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.m_Particles.Clear(); s.m_Time = 0f; }
            }
        }
        public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.m_Particles.Clear(); }
        /// <summary>Runs t seconds in frame-sized steps, emitting (from a restart: empty, at time 0), and leaves the system paused.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var s in Systems(withChildren))
            {
                if (restart) { s.m_Time = 0f; s.m_Owed = 0f; s.m_Particles.Clear(); }
                // fixedTimeStep is ignored in this stub, which always advances in steps of at most
                // 1/60 s. When the argument is true, Unity steps by the project's fixed time step
                // instead.
                for (float left = t; left > 0f; left -= 1f / 60f) s.Step(Math.Min(left, 1f / 60f), true);
                s.m_Playing = true; s.m_Paused = true;
            }
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        /// <summary>
        /// In this stub, offset indexes the source array. In Unity, offset is the position in the
        /// system's particle list where the copied particles are placed.
        /// </summary>
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (size < 0) size = particles.Length;
            m_Particles.Clear();
            for (int i = 0; i < Math.Min(size, m_MaxParticles); i++) m_Particles.Add(particles[offset + i]);
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        /// <summary>
        /// In this stub, offset is where particles are written in the destination array. In Unity,
        /// it is the index in the system's active particles from which copying starts.
        /// </summary>
        public int GetParticles(Particle[] particles, int size, int offset = 0)
        {
            int n = Math.Min(size, Math.Min(m_Particles.Count, particles.Length - offset));
            for (int i = 0; i < n; i++) particles[offset + i] = m_Particles[i];
            return n;
        }
        internal List<Particle> Particles => m_Particles;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> m_Streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }

        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(m_Streams); }

        public void BakeMesh(Mesh mesh, bool useTransform = false) => BakeMesh(mesh, Camera.main, useTransform);
        /// <summary>One quad per particle, facing the camera (or +Z without one), sized by its start size, in
        /// world space or, with useTransform, in the system's local space.</summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            var ps = GetComponent<ParticleSystem>();
            var parts = ps != null ? ps.Particles : new List<ParticleSystem.Particle>();
            Vector3 right = camera != null ? camera.transform.right : Vector3.right, up = camera != null ? camera.transform.up : Vector3.up;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            bool world = ps == null || ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
            var v = new Vector3[parts.Count * 4]; var n = new Vector3[v.Length]; var c = new Color32[v.Length]; var uv = new Vector2[v.Length]; var t = new int[parts.Count * 6];
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                Vector3 at = world ? p.position : transform.TransformPoint(p.position);
                float h = p.startSize * 0.5f;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 w = at + right * ((k == 1 || k == 2) ? h : -h) + up * (k >= 2 ? h : -h);
                    v[i * 4 + k] = useTransform ? toLocal.MultiplyPoint3x4(w) : w;
                    n[i * 4 + k] = Vector3.Cross(up, right).normalized;
                    c[i * 4 + k] = p.startColor;
                    uv[i * 4 + k] = new Vector2((k == 1 || k == 2) ? 1f : 0f, k >= 2 ? 1f : 0f);
                }
                int b = i * 4;
                t[i * 6] = b; t[i * 6 + 1] = b + 2; t[i * 6 + 2] = b + 1; t[i * 6 + 3] = b; t[i * 6 + 4] = b + 3; t[i * 6 + 5] = b + 2;
            }
            mesh.Clear();
            mesh.indexFormat = v.Length > 65535 ? Rendering.IndexFormat.UInt32 : Rendering.IndexFormat.UInt16;
            mesh.vertices = v; mesh.normals = n; mesh.colors32 = c; mesh.uv = uv;
            mesh.triangles = t;
        }
    }
}
