// Stand-in for ZenItemStands' plug-in class: present under its id (it reworks the armor stand's places).
using BepInEx;

namespace ZenItemStands
{
    [BepInPlugin("ZenDragon.ZenItemStands", "ZenItemStands", "1.0.0")]
    public class ZenItemStandsPlugin : BaseUnityPlugin
    {
    }
}
