// Stand-in for UnityEngine.UI's Shadow: a drop shadow effect's colour and offset.
namespace UnityEngine.UI
{
    public class Shadow : BaseMeshEffect
    {
    }
}
