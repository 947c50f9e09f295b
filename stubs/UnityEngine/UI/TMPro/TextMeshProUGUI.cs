// Stand-in for TMPro's TextMeshProUGUI: TextMeshPro text on a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
