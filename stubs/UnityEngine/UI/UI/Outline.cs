// Stand-in for UnityEngine.UI's Outline: an outline effect around a graphic.
namespace UnityEngine.UI
{
    public class Outline : Shadow
    {
    }
}
