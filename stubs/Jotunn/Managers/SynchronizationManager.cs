// Stand-in for Jotunn's SynchronizationManager: server-synced settings (no network here: changes are only noted).
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private static SynchronizationManager s_instance;
        public static SynchronizationManager Instance => s_instance ??= new SynchronizationManager();

        private readonly Dictionary<ConfigEntryBase, object> m_cached = new Dictionary<ConfigEntryBase, object>();

        // Remembers the current value of every admin-only setting, before an edit.
        private void CacheConfigurationValues()
        {
            m_cached.Clear();
            foreach (ConfigEntryBase e in SyncedEntries()) m_cached[e] = e.BoxedValue;
        }

        // Sends the admin-only settings that changed since the cache; here they are only logged.
        private void SynchronizeChangedConfig()
        {
            foreach (ConfigEntryBase e in SyncedEntries())
            {
                if (m_cached.TryGetValue(e, out object old) && !Equals(old, e.BoxedValue))
                    Logger.LogDebug($"Synchronizing {e.Definition} = {e.GetSerializedValue()}");
            }
            m_cached.Clear();
        }

        private static IEnumerable<ConfigEntryBase> SyncedEntries()
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance == null) continue;
                foreach (var kv in info.Instance.Config)
                {
                    foreach (object tag in kv.Value.Description.Tags)
                    {
                        if (tag is ConfigurationManagerAttributes a && a.IsAdminOnly) { yield return kv.Value; break; }
                    }
                }
            }
        }
    }
}
