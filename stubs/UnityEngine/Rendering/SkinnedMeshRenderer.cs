// Stand-in for UnityEngine's SkinnedMeshRenderer: a mesh deformed by bone transforms.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_bones = new Transform[0];

        public Mesh sharedMesh { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_bones.Clone();
            set => m_bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone { get; set; }

        public SkinQuality quality { get; set; } = SkinQuality.Auto;

        public bool updateWhenOffscreen { get; set; }

        internal override Bounds DrawnBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        // Unity measures a skinned renderer's bounds from its root bone.
        internal override Matrix4x4 BoundsMatrix => (rootBone != null ? rootBone : transform).localToWorldMatrix;
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }
}
