// Stand-in for Jotunn's PrefabManager: the vanilla-prefabs event, a name cache, and cloned/empty prefabs put into ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ??= new PrefabManager();

        /// <summary>Raised once, when the game's prefabs exist and can be cloned.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private static bool s_raised;
        private static ObjectDB s_raisedFor;

        // Prefabs this manager made or was given, by name.
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        // Clones and empty prefabs live under this inactive object, so their own Awake/Update never run.
        private GameObject m_container;

        internal const string MockPrefix = "JVLmock_";

        internal GameObject Container
        {
            get
            {
                if (!m_container)
                {
                    m_container = new GameObject("_JotunnPrefabContainer");
                    m_container.SetActive(false);
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container;
            }
        }

        /// <summary>
        /// Stand-in only: the host calls this once the game stand-in's ObjectDB and ZNetScene hold
        /// their prefabs. Runs OnVanillaPrefabsAvailable (once per ObjectDB: a later call does nothing
        /// until a new world with a new ObjectDB is built), then
        /// ItemManager.OnItemsRegistered, since the items the handlers add are then in ObjectDB (their
        /// recipes' Mock rows swapped for the real items first).
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            ObjectDB db = ObjectDB.instance;
            if (s_raised && s_raisedFor == db) return;
            s_raised = true;
            s_raisedFor = db;
            Invoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            ItemManager.Instance.AddTo(db);
            ItemManager.Instance.FixRecipeReferences();
            ItemManager.RaiseItemsRegistered();
        }

        internal static void Invoke(Action handlers, string what)
        {
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Logger.LogWarning($"Exception thrown at event {what} in {a.Method.DeclaringType}.{a.Method.Name}:\n{e}"); }
            }
        }

        /// <summary>A copy of the named prefab (found through the cache), renamed; null when no such prefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject prefab = Cache.GetPrefab<GameObject>(baseName);
            if (!prefab)
            {
                Logger.LogWarning($"Failed to clone prefab {baseName}: not found");
                return null;
            }
            return CreateClonedPrefab(name, prefab);
        }

        /// <summary>A copy of <paramref name="prefab"/>, renamed and kept inactive (not yet registered).</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || !prefab)
            {
                Logger.LogWarning($"Failed to clone prefab {name}: no name or source");
                return null;
            }
            GameObject clone = Object.Instantiate(prefab, Container.transform, false);
            clone.name = name;
            return clone;
        }

        /// <summary>A new prefab shaped as Jotunn makes it (mesh filter, renderer, box collider), with a ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                Logger.LogWarning("Failed to create an empty prefab: no name");
                return null;
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container.transform, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView)
            {
                ZNetView view = prefab.AddComponent<ZNetView>();
                view.m_persistent = true;
            }
            return prefab;
        }

        /// <summary>Registers a prefab with Jotunn and the game's ZNetScene, under its name.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab)
            {
                Logger.LogWarning("Failed to add a prefab: it is null");
                return;
            }
            if (m_prefabs.TryGetValue(prefab.name, out GameObject known) && known && known != prefab)
            {
                Logger.LogWarning($"Failed to add prefab {prefab.name}: one of that name was already added");
                return;
            }
            m_prefabs[prefab.name] = prefab;
            RegisterToZNetScene(prefab);
        }

        internal static void RegisterToZNetScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene) return;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject there) && there) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }

        /// <summary>A prefab added to Jotunn, else the game's prefab of that name; null if neither.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
            ZNetScene scene = ZNetScene.instance;
            return scene ? scene.GetPrefab(name) : null;
        }

        /// <summary>Removes a prefab added to Jotunn from ZNetScene and destroys it.</summary>
        public void DestroyPrefab(string name)
        {
            if (string.IsNullOrEmpty(name) || !m_prefabs.TryGetValue(name, out GameObject prefab)) return;
            m_prefabs.Remove(name);
            ZNetScene scene = ZNetScene.instance;
            if (scene)
            {
                scene.m_prefabs.Remove(prefab);
                int hash = name.GetStableHashCode();
                if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject there) && there == prefab) scene.m_namedPrefabs.Remove(hash);
            }
            if (prefab) Object.Destroy(prefab);
        }

        internal bool TryGetOwn(string name, out GameObject prefab) =>
            m_prefabs.TryGetValue(name, out prefab) && prefab;

        /// <summary>Finds prefabs and assets by name: Jotunn's own, then ZNetScene and ObjectDB, then every loaded object.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (typeof(T) == typeof(GameObject)) return FindGameObject(name) as T;
                if (typeof(Component).IsAssignableFrom(typeof(T)))
                {
                    GameObject go = FindGameObject(name);
                    Component c = go ? go.GetComponent(typeof(T)) : null;
                    if (c) return c as T;
                }
                foreach (T o in Resources.FindObjectsOfTypeAll<T>())
                    if (o && o.name == name) return o;
                if (typeof(T) == typeof(Shader)) return Shader.Find(name) as T;
                return null;
            }

            private static GameObject FindGameObject(string name)
            {
                if (Instance.TryGetOwn(name, out GameObject own)) return own;
                ZNetScene scene = ZNetScene.instance;
                GameObject go = scene ? scene.GetPrefab(name) : null;
                if (go) return go;
                ObjectDB db = ObjectDB.instance;
                go = db ? db.GetItemPrefab(name) : null;
                if (go) return go;
                // Anything else loaded of that name, a root object before a child.
                GameObject child = null;
                foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (!o || o.name != name) continue;
                    if (!o.transform.parent) return o;
                    child ??= o;
                }
                return child;
            }
        }
    }
}
