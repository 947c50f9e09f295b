// Stand-in for UnityEngine's Camera: a perspective view from its transform over the Screen, for projecting points.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_all = new List<Camera>();

        public Camera()
        {
            lock (s_all) s_all.Add(this);
        }

        /// <summary>The first enabled camera tagged "MainCamera", as Unity finds it.</summary>
        public static Camera main
        {
            get
            {
                lock (s_all)
                {
                    s_all.RemoveAll(c => c == null);
                    foreach (Camera c in s_all)
                        if (c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public bool allowHDR { get; set; } = true;
        public RenderingPath actualRenderingPath => RenderingPath.Forward;

        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>Screen pixels from the bottom-left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        private Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformDirection(position - transform.position);
            float z = local.z;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Approximately(z, 0f)) z = 1e-6f;
            float x = local.x / (z * tan * aspect);
            float y = local.y / (z * tan);
            return new Vector3(0.5f + 0.5f * x, 0.5f + 0.5f * y, local.z);
        }
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3
    }
}
