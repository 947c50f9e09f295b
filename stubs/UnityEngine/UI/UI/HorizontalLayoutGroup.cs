// Stand-in for UnityEngine.UI's HorizontalLayoutGroup: lays its children out in a row.
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : LayoutGroup
    {
    }
}
