// Stand-in for UnityEngine's FontStyle: legacy text style.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
