// Stand-in for UnityEngine's Resources: finding every loaded object of a type.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, scene object or asset.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.AllObjects())
                if (o is T t && Object.IsAlive(o)) found.Add(t);
            return found.ToArray();
        }
    }
}
