// Stand-in for UnityEngine.SceneManagement's Scene: the one running scene, by name.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly string m_Name;

        internal Scene(string name) { m_Name = name; }

        public string name => m_Name;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in GameObject.AllLive())
                if (go.transform.m_Parent == null && !go.m_DontDestroyOnLoad) roots.Add(go);
            return roots.ToArray();
        }
    }
}
