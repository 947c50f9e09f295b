// Stand-in for Jotunn's ConfigFile extensions: BindConfig (a setting with menu attributes, marked server-synced).
using BepInEx.Configuration;

namespace Jotunn.Extensions
{
    /// <summary>
    /// Binds a setting whose manager attributes are admin-only when synced, and then appends the
    /// synced tag to its description.
    /// </summary>
    public static class ConfigFileExtensions
    {
        private const string SyncedTag = " [Synced with Server]";

        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null,
            ConfigurationManagerAttributes configAttributes = null)
        {
            configAttributes ??= new ConfigurationManagerAttributes();
            configAttributes.IsAdminOnly = synced;
            if (order.HasValue) configAttributes.Order = order;
            string text = synced ? description + SyncedTag : description;
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(text, acceptableValues, configAttributes));
        }
    }
}
