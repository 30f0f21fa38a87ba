// Stand-in for the game's pop-up page: a message with a header and one button that closes it.
using UnityEngine;

public partial class MenuPagePopUp : MenuPage
{
    public Color headerColor = Color.white;
    public string bodyText = string.Empty;
    private MenuButton closeButton;

    protected override void Awake()
    {
        base.Awake();
        closeButton = Button("Close", "OK", new Vector2(480f, 160f), Close);
    }

    /// <summary>The message's texts and colour.</summary>
    public void Setup(string header, Color color, string body, string button)
    {
        headerText = header;
        headerColor = color;
        bodyText = body;
        closeButton.buttonText = button;
    }

    public void Close()
    {
        MenuManager.instance.PageReactivatePageUnderThisPage(this);
        PageStateSet(PageState.Closing);
    }
}
