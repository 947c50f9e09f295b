// Stand-in for UnityEngine's ParticleSystemForceField: a field's shape, range and forces.
namespace UnityEngine
{
    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; } = ParticleSystemForceFieldShape.Sphere;
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public ParticleSystem.MinMaxCurve gravity { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; } = 0f;
    }
}
