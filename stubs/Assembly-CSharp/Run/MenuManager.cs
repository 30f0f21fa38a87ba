// Stand-in for the game's MenuManager: the persistent menus: the page shown now and the pages under it, opening pages (also on top of another), pop-ups with a message or a text field, closing them, the page each menu level shows and the pause page in a level; the canvas is screenUIWidth by screenUIHeight menu units and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    private static readonly Dictionary<MenuPageIndex, Type> PageTypes = new Dictionary<MenuPageIndex, Type>
    {
        [MenuPageIndex.Main] = typeof(MenuPageMain),
        [MenuPageIndex.Lobby] = typeof(MenuPageLobby),
        [MenuPageIndex.Esc] = typeof(MenuPageEsc),
        [MenuPageIndex.Saves] = typeof(MenuPageSaves),
        [MenuPageIndex.SavesMulti] = typeof(MenuPageSaves),
        [MenuPageIndex.ServerList] = typeof(MenuPageServerList),
        [MenuPageIndex.PopUp] = typeof(MenuPagePopUp),
        [MenuPageIndex.TextInput] = typeof(MenuPageTextInput),
    };

    private MenuPage currentMenuPage;
    private readonly List<MenuPage> openPages = new List<MenuPage>();
    private int screenUIWidth = 960;
    private int screenUIHeight = 540;
    private RectTransform canvas;

    /// <summary>True while a menu text field takes typing.</summary>
    public bool textInputActive;

    private void Awake()
    {
        if (!StandInSingleton.Claim(ref instance, this)) return;
        var canvasObject = new GameObject("Menu Canvas", typeof(RectTransform));
        canvasObject.transform.SetParent(transform, false);
        canvas = (RectTransform)canvasObject.transform;
        canvas.pivot = Vector2.zero;
        canvas.sizeDelta = new Vector2(screenUIWidth, screenUIHeight);
        canvas.localPosition = Vector3.zero;
    }

    /// <summary>The page shown now; null when no menu is open.</summary>
    public MenuPage CurrentPage => currentMenuPage;

    /// <summary>Not part of the game: a rectangle under a parent, anchored at the parent's lower left.</summary>
    internal static RectTransform StandInRect(Transform parent, string name, Vector2 position, Vector2 size, Vector2 pivot)
    {
        var holder = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)holder.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>Closes every page and opens one.</summary>
    public MenuPage PageOpen(MenuPageIndex menuPageIndex)
    {
        PageCloseAll();
        return PageCreate(menuPageIndex, null);
    }

    /// <summary>Opens a page on top of the current one, which is hidden until the new one closes.</summary>
    public MenuPage PageOpenOnTop(MenuPageIndex menuPageIndex)
    {
        MenuPage under = currentMenuPage;
        if (under) under.PageStateSet(MenuPage.PageState.Inactive);
        return PageCreate(menuPageIndex, under);
    }

    private MenuPage PageCreate(MenuPageIndex index, MenuPage under)
    {
        var holder = new GameObject("Menu Page " + index, typeof(RectTransform));
        holder.transform.SetParent(canvas, false);
        holder.SetActive(false);
        var page = (MenuPage)holder.AddComponent(PageTypes[index]);
        page.menuPageIndex = index;
        page.PageUnderThisPage = under;
        holder.SetActive(true);
        openPages.Add(page);
        currentMenuPage = page;
        return page;
    }

    /// <summary>Shows the page under a page again, and makes it current.</summary>
    public void PageReactivatePageUnderThisPage(MenuPage menuPage)
    {
        MenuPage under = menuPage ? menuPage.PageUnderThisPage : null;
        if (!under) return;
        under.PageStateSet(MenuPage.PageState.Active);
        currentMenuPage = under;
    }

    /// <summary>A closing page leaves the menus; when it was current, the page under it (if any) shows again.</summary>
    internal void PageRemove(MenuPage menuPage)
    {
        openPages.Remove(menuPage);
        if (currentMenuPage != menuPage) return;
        currentMenuPage = null;
        PageReactivatePageUnderThisPage(menuPage);
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in openPages.ToArray())
            if (page) page.PageStateSet(MenuPage.PageState.Closing);
        openPages.Clear();
        currentMenuPage = null;
        textInputActive = false;
    }

    /// <summary>A message with one button that closes it, on top of the current page.</summary>
    public void PagePopUp(string headerText, Color headerColor, string bodyText, string buttonText, bool richText)
    {
        ((MenuPagePopUp)PageOpenOnTop(MenuPageIndex.PopUp)).Setup(headerText, headerColor, bodyText, buttonText);
    }

    /// <summary>Asks for a line of text on top of the current page; confirming hands it to confirmEvent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PagePopUpTextInput(string headerText, Color headerColor, string bodyText, string defaultText, UnityAction<string> confirmEvent)
    {
        var input = (MenuPageTextInput)PageOpenOnTop(MenuPageIndex.TextInput);
        input.headerText = headerText;
        input.headerColor = headerColor;
        input.bodyText = bodyText;
        input.inputText = defaultText ?? string.Empty;
        input.confirmEvent = confirmEvent;
    }

    /// <summary>The page a newly loaded level shows: the main menu, the lobby, or none.</summary>
    internal void LevelLoaded()
    {
        PageCloseAll();
        if (!RunManager.instance) return;
        if (RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu)
        {
            new GameObject("Main Menu").AddComponent<MainMenuOpen>();
            PageOpen(MenuPageIndex.Main);
        }
        else if (SemiFunc.RunIsLobbyMenu()) PageOpen(MenuPageIndex.Lobby);
    }

    /// <summary>In a level, Escape opens the pause page, and closes it again.</summary>
    private void Update()
    {
        openPages.RemoveAll(page => !page);
        if (SemiFunc.MenuLevel() || !GameDirector.instance || !SemiFunc.InputDown(InputKey.Esc)) return;
        if (currentMenuPage && currentMenuPage.menuPageIndex == MenuPageIndex.Esc) PageCloseAll();
        else if (!currentMenuPage && GameDirector.instance.currentState == GameDirector.gameState.Main) PageOpen(MenuPageIndex.Esc);
    }
}
