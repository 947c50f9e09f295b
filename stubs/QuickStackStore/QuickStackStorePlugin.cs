// Stand-in for Quick Stack Store's plug-in class: loaded as a plug-in (the code finds its modules by type name).
using BepInEx;

namespace QuickStackStore
{
    [BepInPlugin("QuickStackStore", "Quick Stack Store", "1.4.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
    }
}
