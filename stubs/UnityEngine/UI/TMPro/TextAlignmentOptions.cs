// Stand-in for TMPro's TextAlignmentOptions: horizontal bits in the low byte, vertical in the next.
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left = 0x201,
        Center = 0x202,
        Right = 0x204,
    }
}
