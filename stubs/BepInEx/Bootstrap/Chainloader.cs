// Stand-in for BepInEx's Chainloader: loads the plug-ins found in a folder onto a host GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The info of the plug-in being added right now; its constructor takes it (as the real
        // loader gives a plug-in its metadata before Awake).
        [ThreadStatic] private static PluginInfo s_pending;
        [ThreadStatic] private static Type s_pendingType;

        internal static PluginInfo TakePending(Type type)
        {
            if (s_pending == null || s_pendingType != type) return null;
            PluginInfo info = s_pending;
            s_pending = null;
            s_pendingType = null;
            return info;
        }

        /// <summary>
        /// Stand-in only: loads every *.dll in <paramref name="folder"/>, finds the BaseUnityPlugin
        /// classes marked [BepInPlugin], records them in <see cref="PluginInfos"/> and adds each to
        /// <paramref name="host"/> (a plug-in after those of its [BepInDependency] that are found),
        /// so Awake runs now and Start/Update/FixedUpdate/OnDestroy run
        /// through the frame loop. Returns the plug-ins added.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(string folder, GameObject host)
        {
            var found = new List<(Type type, PluginInfo info)>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm;
                Type[] types;
                try
                {
                    asm = Assembly.LoadFrom(dll);
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (Exception)
                {
                    continue; // not a .NET assembly, or one that can't load here
                }

                foreach (Type t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    // One whose instance was destroyed (its world torn down) is no longer loaded.
                    if (PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) && known.Instance)
                    {
                        Console.WriteLine($"[Warning:   BepInEx] Skipping [{meta.Name} {meta.Version}]: a plug-in with GUID {meta.GUID} is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(dll) };
                    PluginInfos[meta.GUID] = info;
                    found.Add((t, info));
                }
            }

            if (!host.GetComponent<ThreadingHelper>()) host.AddComponent<ThreadingHelper>();

            var loaded = new List<PluginInfo>();
            foreach (var (type, info) in DependenciesFirst(found))
            {
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                s_pending = info;
                s_pendingType = type;
                try
                {
                    host.AddComponent(type);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  :   BepInEx] Error loading [{info.Metadata.Name}]: {e}");
                    PluginInfos.Remove(info.Metadata.GUID);
                }
                finally
                {
                    s_pending = null;
                    s_pendingType = null;
                }
            }
            return loaded;
        }

        // Keeps the file order, except that a plug-in comes after the found plug-ins it depends on.
        private static List<(Type type, PluginInfo info)> DependenciesFirst(List<(Type type, PluginInfo info)> found)
        {
            var byGuid = found.ToDictionary(f => f.info.Metadata.GUID);
            var ordered = new List<(Type type, PluginInfo info)>();
            var placed = new HashSet<string>();
            var visiting = new HashSet<string>();

            void Place((Type type, PluginInfo info) f)
            {
                string guid = f.info.Metadata.GUID;
                if (placed.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency d in f.type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Place(dep);
                visiting.Remove(guid);
                placed.Add(guid);
                ordered.Add(f);
            }

            foreach (var f in found) Place(f);
            return ordered;
        }
    }
}
