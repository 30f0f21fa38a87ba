/*
 * Builds a floating UI Toolkit window on its own UIDocument and PanelSettings, and hosts page
 * content, HUD elements, a loading panel, notifications and a confirmation overlay on one root.
 * The constructor builds everything with the panel hidden, and Open and Close then show and hide
 * it. Arrange runs on root geometry changes and from the drag callbacks, and it clamps the shared
 * position, size and visibleSize fields to the screen. BlocksMouseInput caches its answer per
 * frame and keeps blocking while a button pressed over the window is still held. Font assets are
 * built once per family list and kept in a static cache that every window reuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoomTools.Features.Rooms;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace RoomTools.UI.Menu;

/// <summary>
/// Creates the GameObject, PanelSettings and theme itself, and Dispose destroys all three.
/// </summary>
internal sealed class RoomToolsWindow : IDisposable
{
    /// <summary>
    /// Multiplied by the user's percent, so 100 gives a panel scale of .81 and 150 gives 1.215.
    /// </summary>
    internal const float BaseInterfaceScale = .81f;
    private readonly GameObject documentObject;
    private readonly PanelSettings panelSettings;
    private readonly ThemeStyleSheet theme;
    /// <summary>
    /// Keyed by the joined family list. It is static, so every window shares the same assets, and
    /// an entry whose asset was destroyed is rebuilt on lookup.
    /// </summary>
    private static readonly Dictionary<string, FontAsset> SharedFonts = new(StringComparer.OrdinalIgnoreCase);
    private const string FontAssetName = "alnoren.roomtools.UIFont";
    private readonly VisualElement root, panel;
    private readonly LoadingPanel loading;
    private readonly Button close;
    private readonly SidebarNavigation navigation;
    private readonly VisualElement body;
    private readonly VisualElement[] routes;
    private readonly StatusBar statusBar;
    private readonly Label notification;
    private readonly ConfirmationOverlay confirmation;
    private IVisualElementScheduledItem hideNotification;
    public event Action Closed;
    private Vector2 position;
    /// <summary>
    /// size is the size the user asked for, while visibleSize is that size after Arrange clamps it
    /// to the screen, and is what the panel really occupies.
    /// </summary>
    private Vector2 size = new(1080, 660), visibleSize;
    /// <summary>
    /// Set by a saved layout or by the first Arrange that has a measured root; until then Arrange
    /// centres the window.
    /// </summary>
    private bool positioned;
    /// <summary>
    /// Null until the window has a position, so there is nothing to save before the first
    /// placement.
    /// </summary>
    internal (Vector2 Position, Vector2 Size, int PageIndex)? Layout => positioned ? (position, size, currentPage) : null;
    /// <summary>
    /// Bit n stands for mouse button n (0 to 2), set when the press began over the window and
    /// cleared once the button is up.
    /// </summary>
    private int buttonsPressedInWindow;
    private bool blocksMouseThisFrame;
    /// <summary>
    /// The frame of the last full sample, so later calls in the same frame return the cached
    /// result.
    /// </summary>
    private int mouseSampleFrame = -1;
    private int currentPage;
    /// <summary>
    /// Also true when focus sits on an inner element of a TextField, which is why the ancestor
    /// check is needed.
    /// </summary>
    internal bool IsEditingText => root.focusController?.focusedElement is VisualElement element && (element is TextField || element.GetFirstAncestorOfType<TextField>() != null);

    public RoomToolsWindow(
        Transform parent,
        UiText text,
        LoadingPanel loading,
        VisualElement matchStatusHud,
        VisualElement worldLabels,
        VisualElement minimap,
        (Vector2 Position, Vector2 Size, int PageIndex)? layout,
        int scalePercent,
        params (string Title, string Badge, VisualElement Content)[] pages)
    {
        this.loading = loading;
        // A saved layout restores position and size here, and its page index is applied after the
        // pages exist.
        if (layout is { } savedLayout)
        {
            position = savedLayout.Position;
            size = savedLayout.Size;
            positioned = true;
        }
        panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
        panelSettings.name = "RoomTools";
        theme = ScriptableObject.CreateInstance<ThemeStyleSheet>();
        panelSettings.themeStyleSheet = theme;
        panelSettings.sortingOrder = 1000;
        panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        // ScaleWithScreenSize against 1600x900 with match 1 scales by screen height, and scale
        // then multiplies that factor.
        panelSettings.scale = BaseInterfaceScale * scalePercent / 100f;
        panelSettings.referenceResolution = new(1600, 900);
        panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
        panelSettings.match = 1;
        var fontAsset = GetSharedFont(text.Language);
        documentObject = new GameObject("RoomTools UI");
        // Kept inactive while the UIDocument is added, so the document only enables after
        // panelSettings is assigned.
        documentObject.SetActive(false);
        documentObject.transform.SetParent(parent, false);
        var document = documentObject.AddComponent<UIDocument>();
        document.panelSettings = panelSettings;
        documentObject.SetActive(true);
        root = document.rootVisualElement;
        // The root ignores picking so clicks on empty space pass through; blocking game input is
        // left to BlocksMouseInput.
        root.pickingMode = PickingMode.Ignore;
        root.StretchToParentSize();
        if (fontAsset != null)
            root.style.unityFontDefinition = FontDefinition.FromSDFFont(fontAsset);
        root.style.color = UiStyle.Ink;
        root.style.fontSize = 12;
        // The HUD elements are added before the panel and the loading view, so those draw on top
        // of them.
        root.Add(worldLabels);
        root.Add(matchStatusHud);
        root.Add(minimap);

        panel = new() { style = { position = Position.Absolute, backgroundColor = UiStyle.WindowBackground, overflow = Overflow.Hidden } };
        UiStyle.Round(panel, 12); UiStyle.Outline(panel);
        root.Add(panel);
        root.Add(loading);
        var titleBar = new VisualElement()
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
                justifyContent = Justify.SpaceBetween,
                height = 50,
                flexShrink = 0,
                paddingLeft = 16,
                paddingRight = 12,
                backgroundColor = UiStyle.Surface,
                borderBottomWidth = 1,
                borderBottomColor = UiStyle.Divider
            }
        };
        panel.Add(titleBar);
        var title = UiStyle.MakeLabel("RoomTools", 16, UiStyle.Ink);
        titleBar.Add(title);
        close = Buttons.MakeButton(text["close"], Close, UiStyle.Surface, UiStyle.Muted);
        close.name = "close-window";
        titleBar.Add(close);
        // Dragging the title bar moves the window, and the drag handler ignores presses whose
        // target is the close button.
        EnableDrag(titleBar, resize: false);

        VisualElement columns = new() { style = { flexGrow = 1, flexDirection = FlexDirection.Row, minHeight = 0, alignItems = Align.Stretch } };
        panel.Add(columns);
        // The sidebar gets each page's title and badge and calls ShowPage when one is chosen.
        navigation = new(Array.ConvertAll(pages, static page => (page.Title, page.Badge)), ShowPage);
        columns.Add(navigation); body = new(); routes = Array.ConvertAll(pages, static page => page.Content);
        body.style.flexGrow = 1; body.style.flexBasis = 0; body.style.alignItems = Align.Stretch; body.style.minHeight = 0; body.style.minWidth = 0;
        body.style.paddingLeft = body.style.paddingRight = 16; body.style.paddingTop = 14; body.style.paddingBottom = 12;
        columns.Add(body);
        // PageIndex must be a valid index into pages, because ShowPage reads routes directly.
        ShowPage(layout?.PageIndex ?? 0);
        statusBar = new(); panel.Add(statusBar);
        var resizeHandle = UiStyle.MakeLabel("◢", 15, UiStyle.Muted);
        resizeHandle.name = "resize-window";
        resizeHandle.pickingMode = PickingMode.Position;
        resizeHandle.style.unityTextAlign = UnityEngine.TextAnchor.LowerRight;
        resizeHandle.style.position = Position.Absolute;
        resizeHandle.style.right = 4;
        resizeHandle.style.bottom = 3;
        resizeHandle.style.width = resizeHandle.style.height = 22;
        panel.Add(resizeHandle);
        EnableDrag(resizeHandle, resize: true);
        var notificationHost = new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { position = Position.Absolute, top = 18, left = 12, right = 12, alignItems = Align.Center }
        };
        root.Add(notificationHost);
        notification = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Positive);
        notification.style.paddingLeft = notification.style.paddingRight = 16;
        notification.style.paddingTop = notification.style.paddingBottom = 9;
        notification.style.maxWidth = Length.Percent(100);
        notification.style.whiteSpace = WhiteSpace.Normal;
        notification.style.display = DisplayStyle.None;
        UiStyle.Round(notification, 8); UiStyle.Outline(notification);
        notificationHost.Add(notification);
        confirmation = new(text["cancel"]);
        root.Add(confirmation);
        // Re-clamps the window whenever the root is resized, for example after a screen or scale
        // change.
        root.RegisterCallback<GeometryChangedEvent>(_ => Arrange());
        panel.style.display = DisplayStyle.None;
    }

    internal void ShowPage(int selected)
    {
        var content = routes[selected];
        // Clicking the current page again does nothing. Other pages' elements stay in routes while
        // detached, so their state survives page switches.
        if (content.parent == body) return;
        currentPage = selected;
        navigation.Select(selected);
        body.Clear();
        body.Add(content);
    }

    internal void SetNavigationBadge(int index, bool visible) => navigation.SetBadge(index, visible);
    internal void SetStatusBar(string identity, string room, string scene, string sync) => statusBar.SetValues(identity, room, scene, sync);
    internal bool DismissConfirmation() => confirmation.Dismiss();

    internal void Notify(string message, bool success, bool duringGameplay = false)
    {
        // Messages are dropped while closed unless duringGameplay is set.
        if (!IsOpen && !duringGameplay) return;
        notification.text = message;
        notification.style.color = success ? UiStyle.Positive : UiStyle.Danger;
        notification.style.backgroundColor = success ? UiStyle.AccentBackground : UiStyle.DangerBackground;
        notification.style.display = DisplayStyle.Flex;
        // One scheduled item is created lazily and reused. ExecuteLater reschedules it, so each
        // new message restarts the 2500 ms hide timer rather than stacking hides.
        hideNotification ??= notification.schedule.Execute(() => notification.style.display = DisplayStyle.None);
        hideNotification.ExecuteLater(2500);
    }

    public bool IsOpen { get; private set; }

    internal void SetScale(int percent)
    {
        var scale = BaseInterfaceScale * percent / 100f;
        if (scale == panelSettings.scale) return;
        if (positioned)
        {
            // Keeps the window centre fixed across a scale change. Going from .81 to .405 with
            // position (100,100) and visibleSize 1000x600 gives centre (600,400); times 2 that is
            // (1200,800), and minus half of a 1000x600 size gives (700,500). Arrange clamps the
            // result later.
            var center = position + visibleSize / 2f;
            position = center * (panelSettings.scale / scale) - size / 2f;
        }
        panelSettings.scale = scale;
    }
    /// <summary>
    /// Clears any leftover confirmation, then shows, places and focuses the window.
    /// </summary>
    public void Open() { confirmation.Dismiss(); IsOpen = true; panel.style.display = DisplayStyle.Flex; Arrange(); close.Focus(); }
    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        confirmation.Dismiss();
        root.focusController?.focusedElement?.Blur();
        // An open dropdown menu is a separate element on the panel's visual tree, so it has to be
        // removed on its own.
        root.panel?.visualTree.Q(null, GenericDropdownMenu.ussClassName)?.RemoveFromHierarchy();
        panel.style.display = DisplayStyle.None;
        // The hide timer is paused because the notification is hidden right away.
        hideNotification?.Pause();
        notification.style.display = DisplayStyle.None;
        Closed?.Invoke();
    }

    internal bool LoadingOwnsInput => loading.Interactive;

    internal bool BlocksMouseInput()
    {
        bool loadingOwnedInput = LoadingOwnsInput;
        // Fast path for when nothing is shown or held and the last sample did not block.
        if (!IsOpen && !loadingOwnedInput && buttonsPressedInWindow == 0 && !blocksMouseThisFrame) return false;

        int frame = Time.frameCount;
        if (mouseSampleFrame == frame) return blocksMouseThisFrame;
        mouseSampleFrame = frame;
        bool hovered = false;
        if (IsOpen || loadingOwnedInput)
            if (root.panel is { } documentPanel)
            {
                var mouse = (Vector2)Input.mousePosition;
                // Input.mousePosition has its origin at the bottom left and panel space at the top
                // left, so y is flipped; on a 1080-pixel screen, y 100 becomes 980.
                var screenPosition = new Vector2(mouse.x, Screen.height - mouse.y);
                var panelPosition = RuntimePanelUtils.ScreenToPanel(documentPanel, screenPosition);
                hovered = confirmation.ContainsPointer(panelPosition) || loadingOwnedInput && loading.worldBound.Contains(panelPosition);
                if (IsOpen && !hovered)
                {
                    // Dropdown menus can extend outside the panel, so their container counts as
                    // part of the window.
                    var menu = documentPanel.visualTree.Q(null, GenericDropdownMenu.containerOuterUssClassName);
                    hovered = panel.worldBound.Contains(panelPosition) || menu?.worldBound.Contains(panelPosition) == true;
                }
            }
        // A held button keeps blocking even after the pointer leaves, so a drag that began over
        // the window never reaches the game.
        blocksMouseThisFrame = hovered || buttonsPressedInWindow != 0;
        if (blocksMouseThisFrame)
            for (int button = 0; button < 3; button++)
            {
                var mask = 1 << button;
                // A press is recorded only when it starts over the window, while a release clears
                // its bit regardless of where the pointer is.
                if (hovered && Input.GetMouseButtonDown(button)) buttonsPressedInWindow |= mask;
                if (!Input.GetMouseButton(button)) buttonsPressedInWindow &= ~mask;
            }
        return blocksMouseThisFrame;
    }

    private void Arrange()
    {
        var rect = root.layout;
        // The root layout is NaN or zero before the first layout pass, and Arrange runs again on
        // the geometry change that follows.
        if (float.IsNaN(rect.width) || float.IsNaN(rect.height) || rect.width <= 0 || rect.height <= 0) return;
        // The minimum is 400 wide, or the full root width when that is smaller, so a 360-wide root
        // shows a 360-wide panel.
        visibleSize.x = Mathf.Clamp(size.x, Mathf.Min(400, rect.width), rect.width);
        visibleSize.y = Mathf.Clamp(size.y, Mathf.Min(330, rect.height), rect.height);
        if (!positioned)
        {
            position = new((rect.width - visibleSize.x) / 2, (rect.height - visibleSize.y) / 2);
            positioned = true;
        }
        position.x = Mathf.Clamp(position.x, 0, rect.width - visibleSize.x);
        position.y = Mathf.Clamp(position.y, 0, rect.height - visibleSize.y);
        panel.style.left = position.x;
        panel.style.top = position.y;
        panel.style.width = visibleSize.x;
        panel.style.height = visibleSize.y;
        // Below 650 visible width the sidebar switches to its compact form.
        navigation.SetCompact(visibleSize.x < 650f);
    }

    private void EnableDrag(VisualElement handle, bool resize)
    {
        // Each handle captures its own start values, so the title bar and the resize grip do not
        // share drag state.
        Vector2 startPointer = default, startValue = default;
        handle.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 0 || evt.target == close) return;
            startPointer = evt.position;
            startValue = resize ? visibleSize : position;
            handle.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        });
        handle.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!handle.HasPointerCapture(evt.pointerId)) return;
            // The new value is the start value plus the pointer's travel. A move from pointer
            // (10,10) to (60,30), starting at position (100,100), gives (150,120).
            var delta = startValue + (Vector2)evt.position - startPointer;
            if (resize)
            {
                // Limits size to at least 400x330 and at most the space right of and below the
                // window. Only size is set here; Arrange then recomputes visibleSize from it.
                size.x = Mathf.Clamp(delta.x, 400, Mathf.Max(400, root.layout.width - position.x));
                size.y = Mathf.Clamp(delta.y, 330, Mathf.Max(330, root.layout.height - position.y));
            }
            else position = delta;
            Arrange(); evt.StopPropagation();
        });
        void Release(int pointerId)
        {
            if (handle.HasPointerCapture(pointerId)) handle.ReleasePointer(pointerId);
        }
        handle.RegisterCallback<PointerUpEvent>(evt => Release(evt.pointerId));
        handle.RegisterCallback<PointerCancelEvent>(evt => Release(evt.pointerId));
    }

    private static FontAsset GetSharedFont(UiLanguage language)
    {
        // The current language's families come first, so the first one that loads becomes the
        // primary font and the rest its fallbacks.
        string[] families = language.FontFamilies.Concat(UiLanguage.Options.SelectMany(option => option.FontFamilies))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string key = string.Join("|", families);
        // Unity's bool conversion is false for a destroyed asset, so a destroyed cached font is
        // rebuilt.
        if (SharedFonts.TryGetValue(key, out var cached) && cached) return cached;
        var existing = Resources.FindObjectsOfTypeAll<FontAsset>();

        FontAsset Font(string family, string face, string name)
        {
            // Fonts are first looked up by name among loaded FontAssets, including hidden ones
            // from earlier builds, before a new one is created.
            return Array.Find(existing, font => font.name == name) ?? CreateFont(family, face, name);
        }
        var fonts = new List<FontAsset>();
        foreach (string family in families)
        {
            // The key is part of the name, so different family lists never reuse each other's
            // assets.
            string prefix = FontAssetName + "." + key + "." + family;
            var regular = Font(family, "Regular", prefix);
            // A family with no regular face is skipped.
            if (!regular) continue;
            var semibold = Font(family, "Bold", prefix + ".Bold");
            regular.boldStyleWeight = regular.boldStyleSpacing = 0f;
            // The Bold asset is used only when its face really reports a bold style; otherwise the
            // regular face's own bold handling stays.
            if (semibold && semibold.faceInfo.styleName.Contains("Bold", StringComparison.OrdinalIgnoreCase))
            { regular.fontWeightTable[7].regularTypeface = semibold; regular.ReadFontAssetDefinition(); }
            fonts.Add(regular);
        }
        // With no fonts, the constructor leaves the root's default font in place.
        if (fonts.Count == 0) return null;
        var primary = fonts[0];
        fonts.RemoveAt(0);
        primary.fallbackFontAssetTable = fonts;
        return SharedFonts[key] = primary;
    }

    private static FontAsset CreateFont(string family, string face, string assetName)
    {
        // Builds a dynamic asset from a system font at sampling size 36, and returns null when the
        // face cannot be found.
        var asset = FontAsset.CreateFontAsset(family, face, 36);
        if (asset == null) return null;
        asset.name = assetName;
        // HideAndDontSave keeps the asset out of the hierarchy and out of scene saves, and
        // FindObjectsOfTypeAll can still find it later.
        asset.hideFlags = HideFlags.HideAndDontSave;
        return asset;
    }
    /// <summary>
    /// The fonts are not destroyed here, because the static cache shares them with every window.
    /// </summary>
    public void Dispose() { confirmation.Dismiss(); documentObject.SetActive(false); navigation.Dispose(); UnityEngine.Object.Destroy(documentObject); UnityEngine.Object.Destroy(panelSettings); UnityEngine.Object.Destroy(theme); }
}
