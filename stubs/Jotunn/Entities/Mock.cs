// Stand-in for Jotunn's Mock<T>: a by-name placeholder ("JVLmock_<name>") swapped for the real object when recipes are fixed.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public static class Mock<T> where T : Object
    {
        public static T Create(string name)
        {
            string mockName = PrefabManager.MockPrefix + name;
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                var go = new GameObject(mockName);
                go.transform.SetParent(PrefabManager.Instance.Container.transform, false);
                return (T)(Object)go.AddComponent(typeof(T));
            }
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(typeof(T));
                so.name = mockName;
                return (T)(Object)so;
            }
            return null;
        }
    }
}
