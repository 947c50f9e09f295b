// Stand-in for MagicaCloth2's ColliderComponent and MagicaCapsuleCollider: shapes the cloth collides with.
using UnityEngine;

namespace MagicaCloth2
{
    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction
        {
            X,
            Y,
            Z
        }

        public Direction direction = Direction.X;

        private Vector3 m_size = new Vector3(0.1f, 0.1f, 0.3f);

        /// <summary>The start radius, end radius and length.</summary>
        public void SetSize(float startRadius, float endRadius, float length)
        {
            m_size = new Vector3(startRadius, endRadius, length);
        }
    }
}
