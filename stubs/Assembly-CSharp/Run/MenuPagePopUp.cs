// Stand-in for the game's pop-up page: a message with a header and one button that closes it.
using UnityEngine;

public partial class MenuPagePopUp : MenuPage
{
    public Color headerColor = Color.white;
    public string bodyText = string.Empty;
    public string buttonText = "OK";

    protected override void Awake()
    {
        base.Awake();
        Button("Close", buttonText, new Vector2(480f, 160f), Close);
    }

    public void Close()
    {
        MenuManager.instance.PageReactivatePageUnderThisPage(this);
        PageStateSet(PageState.Closing);
    }
}
