// Stand-in for Recycle_N_Reclaim's plug-in class: loaded as a plug-in (the code finds its recyclers by type name).
using BepInEx;

namespace Recycle_N_Reclaim
{
    [BepInPlugin("Recycle_N_Reclaim", "Recycle_N_Reclaim", "1.3.0")]
    public class Recycle_N_ReclaimPlugin : BaseUnityPlugin
    {
    }
}
