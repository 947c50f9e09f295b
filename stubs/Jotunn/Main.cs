// Stand-in for Jotunn's Main: the library's own plug-in entry, known to other plug-ins by its GUID.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private const string ModName = "Jotunn";
        private const string Version = "2.0.0";
    }
}
