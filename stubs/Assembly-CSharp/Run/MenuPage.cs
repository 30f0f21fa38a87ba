// Stand-in for the game's MenuPage: one page of the game's menus (a layout of rectangles under the menu canvas; nothing is drawn), with its kind, its header, the page it was opened on top of, and its state.
using UnityEngine;

public partial class MenuPage : MonoBehaviour
{
    public enum PageState
    {
        Opening,
        Active,
        Inactive,
        Closing,
    }

    public MenuPageIndex menuPageIndex;
    public PageState currentPageState = PageState.Opening;
    public string headerText = string.Empty;

    /// <summary>The page this one was opened on top of, shown again when this one closes.</summary>
    private MenuPage pageUnderThisPage;

    /// <summary>The header's rectangle at the top of the page.</summary>
    private RectTransform menuHeader;

    internal MenuPage PageUnderThisPage
    {
        get => pageUnderThisPage;
        set => pageUnderThisPage = value;
    }

    /// <summary>Lays the page out over the whole menu canvas, with its header at the top.</summary>
    protected virtual void Awake()
    {
        var rect = (RectTransform)transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        menuHeader = MenuManager.StandInRect(transform, "Header", new Vector2(480f, 500f), new Vector2(400f, 40f), new Vector2(0.5f, 0.5f));
    }

    private void Update()
    {
        if (currentPageState == PageState.Opening) currentPageState = PageState.Active;
    }

    /// <summary>Moves the page to a state: an inactive page is hidden, an active one shown, a closing one
    /// leaves the menus.</summary>
    public void PageStateSet(PageState pageState)
    {
        currentPageState = pageState;
        switch (pageState)
        {
            case PageState.Inactive:
                gameObject.SetActive(false);
                break;
            case PageState.Active:
                gameObject.SetActive(true);
                break;
            case PageState.Closing:
                if (MenuManager.instance) MenuManager.instance.PageRemove(this);
                Destroy(gameObject);
                break;
        }
    }

    /// <summary>A button on this page that runs an action when clicked.</summary>
    protected MenuButton Button(string name, string text, Vector2 position, System.Action action)
    {
        RectTransform rect = MenuManager.StandInRect(transform, name, position, new Vector2(180f, 40f), new Vector2(0.5f, 0.5f));
        MenuButton button = rect.gameObject.AddComponent<MenuButton>();
        button.buttonText = text;
        button.parentPage = this;
        button.onClick = action;
        return button;
    }
}
