// Stand-in for the game's popup types: PopupBase, YesNoPopup and their button callback.
public delegate void PopupButtonCallback();

public abstract class PopupBase
{
}

public class YesNoPopup : PopupBase
{
    public readonly string header;
    public readonly string text;
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;
    public readonly bool localizeText;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool isShowingFocus = false)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
        this.localizeText = localizeText;
    }
}
