// The host's part: what the game, BepInEx and Jotunn do to start the mod, and no more.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Example
{
    public static class Host
    {
        /// <summary>
        /// Builds the stand-in world, loads the plug-ins found in <paramref name="pluginDir"/> (by
        /// default the host's own folder, which holds OlympianArsenal.dll and Assets/), raises
        /// Jotunn's prefab event as the game start does, spawns the local player and runs frames.
        /// Plug-ins in <paramref name="otherPlugins"/>, when given, load beside it (BepInEx loads every
        /// plug-in folder); those of an earlier start are gone with its world, as in a fresh game.
        /// </summary>
        public static Player Start(string pluginDir = null, string bepInExRoot = null, string otherPlugins = null)
        {
            pluginDir ??= AppContext.BaseDirectory;
            Paths.SetRoot(bepInExRoot ?? Path.Combine(pluginDir, "BepInEx"));
            World.Build();
            foreach (string gone in Chainloader.PluginInfos.Where(kv => !kv.Value.Instance).Select(kv => kv.Key).ToList())
                Chainloader.PluginInfos.Remove(gone);
            var manager = new GameObject("BepInEx_Manager");
            Chainloader.LoadPlugins(pluginDir, manager);
            if (otherPlugins != null) Chainloader.LoadPlugins(otherPlugins, manager);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Player player = World.SpawnPlayer(Vector3.zero);
            EngineLoop.Frames(3);
            return player;
        }

        public static void Main()
        {
            Start();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.Out.WriteLine("> " + line);
                global::Console.instance?.TryRunCommand(line);
                EngineLoop.Frames(3);
            }
        }
    }
}
