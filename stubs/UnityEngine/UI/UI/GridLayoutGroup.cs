// Stand-in for UnityEngine.UI's GridLayoutGroup: lays its children out in a grid.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
    }
}
