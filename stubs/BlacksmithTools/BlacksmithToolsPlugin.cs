// Stand-in for Blacksmith's Tools' plug-in class: present under its id (it hides body parts under armor itself).
using BepInEx;

namespace BlacksmithTools
{
    [BepInPlugin("GoldenJude_BlacksmithTools", "Blacksmith's Tools", "1.0.0")]
    public class BlacksmithToolsPlugin : BaseUnityPlugin
    {
    }
}
