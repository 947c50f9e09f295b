// Stand-in for UnityEngine's ParticleSystem modules: structs that read and write their system's settings.
using System;

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            private MainData D => m_ps.m_main;

            public float duration { get => D.duration; set => D.duration = value; }
            public bool loop { get => D.loop; set => D.loop = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public MinMaxCurve startDelay { get => D.startDelay; set => D.startDelay = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public float startSpeedMultiplier { get => D.startSpeed.curveMultiplier; set { MinMaxCurve c = D.startSpeed; c.curveMultiplier = value; D.startSpeed = c; } }
            public bool startSize3D { get => D.startSize3D; set => D.startSize3D = value; }
            public MinMaxCurve startSize { get => D.startSize; set => D.startSize = value; }
            public float startSizeMultiplier { get => D.startSize.curveMultiplier; set { MinMaxCurve c = D.startSize; c.curveMultiplier = value; D.startSize = c; } }
            // As in Unity, startSizeX is startSize.
            public MinMaxCurve startSizeX { get => D.startSize; set => D.startSize = value; }
            public MinMaxCurve startSizeY { get => D.startSizeY; set => D.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => D.startSizeZ; set => D.startSizeZ = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => D.scalingMode; set => D.scalingMode = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            private EmissionData D => m_ps.m_emission;

            /// <summary>
            /// Rate and bursts are only stored in this stub: playing never emits particles by them,
            /// unlike Unity.
            /// </summary>
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => D.rateOverTime.curveMultiplier; set { MinMaxCurve c = D.rateOverTime; c.curveMultiplier = value; D.rateOverTime = c; } }
            public float rateOverDistanceMultiplier { get => D.rateOverDistance.curveMultiplier; set { MinMaxCurve c = D.rateOverDistance; c.curveMultiplier = value; D.rateOverDistance = c; } }

            public int burstCount => D.bursts.Count;

            public Burst GetBurst(int index)
            {
                if (index < 0 || index >= D.bursts.Count) throw new IndexOutOfRangeException("Burst index out of bounds");
                return D.bursts[index];
            }

            public void SetBurst(int index, Burst burst)
            {
                if (index < 0 || index >= D.bursts.Count) throw new IndexOutOfRangeException("Burst index out of bounds");
                D.bursts[index] = burst;
            }

            public void SetBursts(Burst[] bursts)
            {
                D.bursts.Clear();
                if (bursts != null) D.bursts.AddRange(bursts);
            }
        }

        /// <summary>
        /// The shape settings are only stored in this stub: Emit never reads them. Unity's Emit
        /// places and aims each new particle by the shape module.
        /// </summary>
        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }
            private ShapeData D => m_ps.m_shape;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public float radius { get => D.radius; set => D.radius = value; }
            public float radiusThickness { get => D.radiusThickness; set => D.radiusThickness = value; }
            public Vector3 scale { get => D.scale; set => D.scale = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem m_ps;
            internal SubEmittersModule(ParticleSystem ps) { m_ps = ps; }
            private SubEmittersData D => m_ps.m_subEmitters;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public int subEmittersCount => D.systems.Count;

            public ParticleSystem GetSubEmitterSystem(int index)
            {
                if (index < 0 || index >= D.systems.Count) throw new IndexOutOfRangeException("Sub-emitter index out of bounds");
                return D.systems[index];
            }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            private RotationData D => m_ps.m_rotation;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            private VelocityData D => m_ps.m_velocity;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemSimulationSpace space { get => D.space; set => D.space = value; }
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
        }
    }
}
