// Stand-in for BepInEx's PluginInfo: a loaded plug-in's metadata, file and instance.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}
