// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour plug-in with its Info and its own ConfigFile.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>This plug-in's metadata, file and instance, as the Chainloader found them.</summary>
        public PluginInfo Info { get; }

        /// <summary>The plug-in's settings, kept in &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // The Chainloader hands over the info it made before adding the component, so Info and
            // Config are there before Awake runs. Added some other way, the plug-in describes itself.
            PluginInfo info = Chainloader.TakePending(GetType());
            if (info == null)
            {
                BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
                if (meta != null && !Chainloader.PluginInfos.ContainsKey(meta.GUID))
                    Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;

            string guid = info.Metadata?.GUID ?? GetType().FullName;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, info.Metadata);
        }
    }
}
