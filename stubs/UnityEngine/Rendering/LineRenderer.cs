// Stand-in for UnityEngine's LineRenderer: a line through points, with width, colours and texture mode.
using System;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public int positionCount
        {
            get => m_positions.Length;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                Array.Resize(ref m_positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                Debug.LogError($"LineRenderer.SetPosition index out of bounds ({index} of {m_positions.Length})");
                return;
            }
            m_positions[index] = position;
        }

        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public Vector2 textureScale { get; set; } = Vector2.one;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public bool generateLightingData { get; set; }

        internal override Bounds DrawnBounds()
        {
            if (m_positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = m_positions[0], max = min;
            foreach (Vector3 p in m_positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            b.Expand(widthMultiplier);
            return b;
        }

        internal override Matrix4x4 BoundsMatrix => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }
}
