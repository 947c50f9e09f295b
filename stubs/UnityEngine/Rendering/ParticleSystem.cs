// Stand-in for UnityEngine's ParticleSystem: module settings, play state and the particles emitted (not simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        // Module settings live here; the module structs read and write them, as Unity's do.
        internal abstract class Data
        {
            public Data Copy() => (Data)MemberwiseClone();
        }

        internal sealed class MainData : Data
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startSizeY = 1f;
            public MinMaxCurve startSizeZ = 1f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        internal sealed class EmissionData : Data
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public List<Burst> bursts = new List<Burst>();
        }

        internal sealed class ShapeData : Data
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public Vector3 scale = Vector3.one;
        }

        internal sealed class SubEmittersData : Data
        {
            public bool enabled;
            public List<ParticleSystem> systems = new List<ParticleSystem>();
        }

        internal sealed class RotationData : Data
        {
            public bool enabled;
            public MinMaxCurve z = 0f;
        }

        internal sealed class VelocityData : Data
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
        }

        internal MainData m_main = new MainData();
        internal EmissionData m_emission = new EmissionData();
        internal ShapeData m_shape = new ShapeData();
        internal SubEmittersData m_subEmitters = new SubEmittersData();
        internal RotationData m_rotation = new RotationData();
        internal VelocityData m_velocity = new VelocityData();

        // Particles and play state are not saved with the object, as in Unity.
        [NonSerialized] private readonly List<Particle> m_particles = new List<Particle>();
        [NonSerialized] private bool m_playing;
        [NonSerialized] private bool m_emitting;
        [NonSerialized] private bool m_wasActive;
        private bool m_hasRenderer;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying => m_playing;

        /// <summary>Particles alive now: those emitted since the last clear (nothing ages here).</summary>
        public int particleCount => m_particles.Count;

        // ---- play state --------------------------------------------------------------------

        public void Play() => Play(true);

        /// <summary>
        /// Play here only sets the playing and emitting flags; no particles appear over time as
        /// they would in Unity. Particles come only from Emit or SetParticles.
        /// </summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = true;
                ps.m_emitting = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = false;
                ps.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particles.Clear();
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_particles.Clear();
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        /// <summary>A new system brings its ParticleSystemRenderer (Unity requires one); it plays on becoming
        /// active when the main module says playOnAwake, and stops and clears when deactivated.</summary>
        internal override void ApplyState()
        {
            if (m_Destroyed || gameObject == null) return;
            if (!m_hasRenderer)
            {
                m_hasRenderer = true;
                if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            }
            bool active = gameObject.activeInHierarchy;
            if (active == m_wasActive) return;
            m_wasActive = active;
            if (active)
            {
                if (m_main.playOnAwake) Play(false);
            }
            else
            {
                Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        // ---- particles ---------------------------------------------------------------------

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Add(new EmitParams());
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Add(emitParams);
        }

        private void Add(EmitParams p)
        {
            if (m_particles.Count >= Math.Max(0, m_main.maxParticles)) return;
            // A TwoConstants curve gives its constantMax here, and so does the start speed and
            // start size below, where Unity picks a random value between the two constants.
            float life = p.m_startLifetime ?? m_main.startLifetime.constantMax;
            // The shape module is ignored here. A particle starts at the transform's position in
            // World space or at zero in Local space, moving along forward at the start speed.
            // Unity places and aims it by the shape.
            Vector3 origin = m_main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
            m_particles.Add(new Particle
            {
                position = p.m_position ?? origin,
                velocity = p.m_velocity ?? (m_main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.forward : Vector3.forward) * m_main.startSpeed.constantMax,
                startSize = p.m_startSize ?? m_main.startSize.constantMax,
                startColor = p.m_startColor ?? (Color32)m_main.startColor.color,
                startLifetime = life,
                rotation = p.m_rotation ?? 0f,
                rotation3D = p.m_rotation3D ?? Vector3.zero,
                randomSeed = p.m_randomSeed ?? (uint)UnityEngine.Random.Range(1, int.MaxValue),
            });
        }

        public int GetParticles(Particle[] particles)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Min(particles.Length, m_particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_particles[i];
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            size = Math.Min(Math.Min(size, particles.Length), Math.Max(0, m_main.maxParticles));
            m_particles.Clear();
            for (int i = 0; i < size; i++) m_particles.Add(particles[i]);
        }
    }
}
