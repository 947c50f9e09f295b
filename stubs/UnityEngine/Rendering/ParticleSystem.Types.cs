// Stand-in for UnityEngine's ParticleSystem value types: MinMaxCurve, MinMaxGradient, Burst, Particle, EmitParams.
namespace UnityEngine
{
    public partial class ParticleSystem
    {
        /// <summary>A constant, or a random pair of constants (curves keep only their multiplier here).
        /// As in Unity, constant, constantMax and curveMultiplier are one stored value.</summary>
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_mode;
            private float m_constantMin;
            private float m_constantMax;

            public MinMaxCurve(float constant)
            {
                m_mode = ParticleSystemCurveMode.Constant;
                m_constantMin = 0f;
                m_constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_mode = ParticleSystemCurveMode.TwoConstants;
                m_constantMin = min;
                m_constantMax = max;
            }

            public ParticleSystemCurveMode mode { get => m_mode; set => m_mode = value; }
            public float constant { get => m_constantMax; set => m_constantMax = value; }
            public float constantMin { get => m_constantMin; set => m_constantMin = value; }
            public float constantMax { get => m_constantMax; set => m_constantMax = value; }
            public float curveMultiplier { get => m_constantMax; set => m_constantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour (random pairs and gradients keep only their colorMax here). As in Unity,
        /// color and colorMax are one stored value.</summary>
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_mode;
            private Color m_colorMax;

            public MinMaxGradient(Color color)
            {
                m_mode = ParticleSystemGradientMode.Color;
                m_colorMax = color;
            }

            public ParticleSystemGradientMode mode { get => m_mode; set => m_mode = value; }
            public Color color { get => m_colorMax; set => m_colorMax = value; }
            public Color colorMax { get => m_colorMax; set => m_colorMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                time = _time;
                count = _count;
                cycleCount = _cycleCount;
                repeatInterval = _repeatInterval;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public uint randomSeed { get; set; }
        }

        /// <summary>What Emit gives each new particle; only the values that were set override the system's.</summary>
        public struct EmitParams
        {
            internal Vector3? m_position;
            internal Vector3? m_velocity;
            internal float? m_startSize;
            internal float? m_startLifetime;
            internal Color32? m_startColor;
            internal float? m_rotation;
            internal Vector3? m_rotation3D;
            internal uint? m_randomSeed;

            public Vector3 position { get => m_position ?? Vector3.zero; set => m_position = value; }
            public Vector3 velocity { get => m_velocity ?? Vector3.zero; set => m_velocity = value; }
            public float startSize { get => m_startSize ?? 0f; set => m_startSize = value; }
            public float startLifetime { get => m_startLifetime ?? 0f; set => m_startLifetime = value; }
            public Color32 startColor { get => m_startColor ?? default; set => m_startColor = value; }
            public float rotation { get => m_rotation ?? 0f; set => m_rotation = value; }
            public Vector3 rotation3D { get => m_rotation3D ?? Vector3.zero; set => m_rotation3D = value; }
            public uint randomSeed { get => m_randomSeed ?? 0u; set => m_randomSeed = value; }
            /// <summary>
            /// Emit in this stub ignores this flag. In Unity, it keeps the shape module's influence
            /// on a position set here.
            /// </summary>
            public bool applyShapeToPosition { get; set; }
        }
    }
}
