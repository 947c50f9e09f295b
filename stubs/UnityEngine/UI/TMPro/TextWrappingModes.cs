// Stand-in for TMPro's TextWrappingModes: whether text wraps at its rect's width.
namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
}
