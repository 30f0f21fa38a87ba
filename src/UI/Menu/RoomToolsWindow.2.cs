/*
 * Builds and runs a floating UI Toolkit window in its own UIDocument. The window has a draggable
 * header, a sidebar that switches between the supplied pages, a status line, a resize corner, a
 * toast notification and a confirmation overlay. The constructor creates the PanelSettings, theme
 * and element tree, then keeps the panel hidden until Open. A root geometry callback reruns
 * Arrange, which clamps the requested size and position to the root; dragging, resizing and Open
 * also feed their changes through Arrange. BlocksMouseInput samples the pointer once per frame so
 * callers can tell when mouse input belongs to the window, its dropdowns, the confirmation or the
 * loading panel.
 */
namespace RoomTools.UI.Menu;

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

/// <summary>The standalone resizable UI Toolkit document.</summary>
internal sealed class RoomToolsWindow : IDisposable
{
    /// <summary>
    /// Multiplied by the percent setting divided by 100, so 100% gives 0.81 and 150% gives 1.215.
    /// </summary>
    internal const float BaseInterfaceScale = 0.81f;
    /// <summary>
    /// Static, so every window instance reuses fonts built for the same joined family list; keys
    /// compare case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, FontAsset> SharedFonts = new(StringComparer.OrdinalIgnoreCase);
    private readonly GameObject documentObject;
    private readonly PanelSettings panelSettings;
    private readonly ThemeStyleSheet theme;
    private const string FontAssetName = "alnoren.roomtools.UIFont";
    private readonly VisualElement root;
    /// <summary>
    /// Null until the window has a position, either from a layout passed to the constructor or from
    /// the first Arrange with a usable root size; the size returned is the requested size, not the
    /// clamped one.
    /// </summary>
    internal (Vector2 position, Vector2 size, int selectedPage)? Layout
    {
        get => positioned ? (position, size, currentPage) : null;
    }

    /// <summary>
    /// True when the focused element is a TextField or sits inside one.
    /// </summary>
    internal bool IsEditingText =>
        root.focusController?.focusedElement is VisualElement focused &&
            (focused is TextField || focused.GetFirstAncestorOfType<TextField>() != null);

    internal void SetRoomStatus(string status)
    {
        roomStatus.text = status;
    }

    internal bool DismissConfirmation() => confirmation.Dismiss();

    /// <summary>
    /// Ignored while the window is closed unless duringGameplay is set. The hide callback is
    /// created once and rescheduled on each call, so each message hides 2500 ms after the latest
    /// call.
    /// </summary>
    internal void Notify(string message, bool success, bool duringGameplay = false)
    {
        if (!IsOpen && !duringGameplay) return;
        notification.text = message;
        notification.style.color = success
            ? UiStyle.Positive
            : UiStyle.Danger;
        notification.style.backgroundColor = success
            ? UiStyle.AccentBackground
            : UiStyle.DangerBackground;
        notification.style.display = DisplayStyle.Flex;
        hideNotification ??= notification.schedule.Execute(() =>
            notification.style.display = DisplayStyle.None);
        hideNotification.ExecuteLater(2500L);
    }

    /// <summary>
    /// Keeps the window's visible center in place when the scale changes. Panel coordinates scale
    /// by old/new, so going from 0.81 to 1.62 maps a center at (800, 450) to (400, 225) before half
    /// the size is subtracted.
    /// </summary>
    internal void SetScale(int percent)
    {
        float scale = BaseInterfaceScale * percent / 100f;
        if (scale == panelSettings.scale) return;
        if (positioned)
        {
            Vector2 center = position + visibleSize / 2f;
            position = center * (panelSettings.scale / scale) - size / 2f;
        }
        panelSettings.scale = scale;
    }
    private readonly VisualElement panel;
    private readonly LoadingPanel loading;
    private readonly VisualElement body;
    private readonly VisualElement[] routes;
    private readonly Label roomStatus;
    private readonly Label notification;
    private readonly ConfirmationOverlay confirmation;
    private readonly Button close;
    private readonly SidebarNavigation navigation;
    /// <summary>
    /// Created lazily by the first Notify and reused afterwards.
    /// </summary>
    private IVisualElementScheduledItem hideNotification;
    private Vector2 position;
    /// <summary>
    /// Requested size; visibleSize holds the clamped size that Arrange actually applies to the
    /// panel.
    /// </summary>
    private Vector2 size = new(1080f, 660f);
    private Vector2 visibleSize;
    private bool positioned;
    public bool IsOpen { get; private set; }
    public event Action Closed;
    /// <summary>
    /// Bit mask for mouse buttons 0 to 2 that were pressed inside the window and are still held, so
    /// a drag keeps blocking input after the pointer leaves.
    /// </summary>
    private int buttonsPressedInWindow;
    private bool blocksMouseThisFrame;
    /// <summary>
    /// Frame of the last pointer sample, so BlocksMouseInput computes its answer once per frame.
    /// </summary>
    private int mouseSampleFrame = -1;
    private int currentPage;

    public RoomToolsWindow(Transform parent, UiText text, LoadingPanel loading,
        VisualElement roomStatusOverlay, VisualElement worldLabels,
        (Vector2 position, Vector2 size, int selectedPage)? layout, int scalePercent,
        params (string glyph, string label, VisualElement page)[] pages)
    {
        this.loading = loading;
        // A saved layout sets positioned, so Arrange clamps it instead of recentring the window.
        if (layout.HasValue)
        {
            position = layout.Value.position;
            size = layout.Value.size;
            positioned = true;
        }

        // ScaleWithScreenSize against 900 rows with match 1 scales by height only, so a
        // 1080-pixel-high screen enlarges the UI by 1.2 on top of the chosen scale.
        panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
        panelSettings.name = "RoomTools";
        theme = ScriptableObject.CreateInstance<ThemeStyleSheet>();
        panelSettings.themeStyleSheet = theme;
        panelSettings.sortingOrder = 1000f;
        panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        panelSettings.scale = BaseInterfaceScale * scalePercent / 100f;
        panelSettings.referenceResolution = new(1600, 900);
        panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
        panelSettings.match = 1f;
        FontAsset sharedFont = GetSharedFont(text.Language);

        // The object stays inactive until panelSettings is assigned, so the UIDocument is enabled
        // with its panel settings already set.
        documentObject = new("RoomTools UI");
        documentObject.SetActive(false);
        documentObject.transform.SetParent(parent, false);
        UIDocument document = documentObject.AddComponent<UIDocument>();
        document.panelSettings = panelSettings;
        documentObject.SetActive(true);
        root = document.rootVisualElement;
        // The full-screen root ignores picking, so clicks that hit none of its children are not
        // taken by the root.
        root.pickingMode = PickingMode.Ignore;
        root.StretchToParentSize();
        if (sharedFont) root.style.unityFontDefinition = FontDefinition.FromSDFFont(sharedFont);
        root.style.color = UiStyle.Ink;
        root.style.fontSize = 12f;
        // Add order is draw order: world labels and the status overlay sit beneath the window, and
        // the loading panel, toasts and confirmation are drawn above it.
        root.Add(worldLabels);
        root.Add(roomStatusOverlay);

        panel = new();
        panel.style.position = Position.Absolute;
        panel.style.backgroundColor = UiStyle.WindowBackground;
        panel.style.overflow = Overflow.Hidden;
        UiStyle.Round(panel, 12);
        UiStyle.Outline(panel);
        root.Add(panel);
        root.Add(this.loading);

        VisualElement header = new();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.justifyContent = Justify.SpaceBetween;
        header.style.height = 50f;
        header.style.flexShrink = 0f;
        header.style.paddingLeft = 16f;
        header.style.paddingRight = 12f;
        header.style.backgroundColor = UiStyle.Surface;
        header.style.borderBottomWidth = 1f;
        header.style.borderBottomColor = UiStyle.Divider;
        panel.Add(header);

        Label title = UiStyle.MakeLabel("RoomTools", 16, UiStyle.Ink);
        header.Add(title);
        close = Buttons.MakeButton(text["close"], Close, UiStyle.Surface, UiStyle.Muted);
        close.name = "close-window";
        header.Add(close);
        // Dragging the header moves the window; the press handler ignores presses on the close
        // button.
        EnableDrag(header, resize: false);

        VisualElement content = new();
        content.style.flexGrow = 1f;
        content.style.flexDirection = FlexDirection.Row;
        content.style.minHeight = 0f;
        content.style.alignItems = Align.Stretch;
        panel.Add(content);

        // The navigation receives glyph and label pairs and calls ShowPage with the chosen index.
        navigation = new(pages.Select(page => (page.glyph, page.label)).ToArray(), ShowPage);
        content.Add(navigation);

        body = new()
        {
            style =
            {
                flexGrow = 1f,
                flexBasis = 0f,
                alignItems = Align.Stretch,
                minHeight = 0f,
                minWidth = 0f,
                paddingLeft = 16f,
                paddingRight = 16f,
                paddingTop = 14f,
                paddingBottom = 12f,
            }
        };
        content.Add(body);
        // Indexes match the pages array and the navigation items; a saved page index outside this
        // range throws in ShowPage.
        routes = pages.Select(page => page.page).ToArray();
        ShowPage(layout.HasValue ? layout.Value.selectedPage : 0);

        roomStatus = UiStyle.MakeLabel("", 11, UiStyle.Muted);
        UiStyle.Truncate(roomStatus);
        roomStatus.style.height = 30f;
        roomStatus.style.paddingLeft = 16f;
        roomStatus.style.paddingRight = 28f;
        roomStatus.style.unityTextAlign = TextAnchor.MiddleLeft;
        roomStatus.style.flexShrink = 0f;
        roomStatus.style.backgroundColor = UiStyle.Surface;
        roomStatus.style.borderTopWidth = 1f;
        roomStatus.style.borderTopColor = UiStyle.Divider;
        panel.Add(roomStatus);

        Label corner = UiStyle.MakeLabel("◢", 15, UiStyle.Muted);
        corner.name = "resize-window";
        // Position picking lets the corner receive the pointer events used for resizing.
        corner.pickingMode = PickingMode.Position;
        corner.style.unityTextAlign = TextAnchor.LowerRight;
        corner.style.position = Position.Absolute;
        corner.style.right = 4f;
        corner.style.bottom = 3f;
        corner.style.width = corner.style.height = 22f;
        panel.Add(corner);
        EnableDrag(corner, resize: true);

        VisualElement toasts = new() { pickingMode = PickingMode.Ignore };
        toasts.style.position = Position.Absolute;
        toasts.style.top = 18f;
        toasts.style.left = toasts.style.right = 12f;
        toasts.style.alignItems = Align.Center;
        root.Add(toasts);
        notification = UiStyle.MakeLabel("", 12, UiStyle.Positive);
        notification.style.paddingLeft = notification.style.paddingRight = 16f;
        notification.style.paddingTop = notification.style.paddingBottom = 9f;
        notification.style.maxWidth = Length.Percent(100f);
        notification.style.whiteSpace = WhiteSpace.Normal;
        notification.style.display = DisplayStyle.None;
        UiStyle.Round(notification, 8);
        UiStyle.Outline(notification);
        toasts.Add(notification);

        confirmation = new(text["cancel"]);
        root.Add(confirmation);

        // Every root geometry change, such as a screen resize, reclamps the window.
        root.RegisterCallback<GeometryChangedEvent>(_ => Arrange());
        panel.style.display = DisplayStyle.None;
    }

    internal void ShowPage(int selected)
    {
        // Returns early when the page is already shown. Otherwise it clears the body so that only
        // one page is attached at a time.
        VisualElement page = routes[selected];
        if (page.parent == body) return;
        currentPage = selected;
        navigation.Select(selected);
        body.Clear();
        body.Add(page);
    }

    internal bool LoadingOwnsInput => loading.Interactive;

    /// <summary>Returns whether the mouse belongs to the modal or inside the window.</summary>
    internal bool BlocksMouseInput()
    {
        bool loading = LoadingOwnsInput;
        // Fast exit when nothing can block: the window is closed, loading is not interactive, no
        // button is held, and the previous sample did not block.
        if (!IsOpen && !loading && buttonsPressedInWindow == 0 && !blocksMouseThisFrame)
            return false;
        int frame = Time.frameCount;
        if (mouseSampleFrame == frame) return blocksMouseThisFrame;
        mouseSampleFrame = frame;

        bool insideWindow = false;
        if (IsOpen || loading)
        {
            IPanel uiPanel = root.panel;
            if (uiPanel != null)
            {
                Vector2 mouse = UnityEngine.Input.mousePosition;
                // Input.mousePosition counts y from the bottom, but the panel counts from the top,
                // so y is flipped first; on a 1080-high screen a mouse y of 100 becomes 980.
                Vector2 position = RuntimePanelUtils.ScreenToPanel(uiPanel,
                    new(mouse.x, Screen.height - mouse.y));
                // The confirmation and an interactive loading panel count even while the window is
                // closed.
                insideWindow = confirmation.ContainsPointer(position) ||
                    loading && this.loading.worldBound.Contains(position);
                if (IsOpen && !insideWindow)
                {
                    // Open dropdown menus are found in the panel's visual tree by class name, so
                    // clicks on an open menu count as inside the window.
                    VisualElement menuContainer = uiPanel.visualTree
                        .Q(null, GenericDropdownMenu.containerOuterUssClassName);
                    insideWindow = panel.worldBound.Contains(position) ||
                        (menuContainer?.worldBound.Contains(position) ?? false);
                }
            }
        }
        // A held button that started inside keeps blocking until it is released, wherever the
        // pointer is.
        blocksMouseThisFrame = insideWindow || buttonsPressedInWindow != 0;

        if (blocksMouseThisFrame)
        {
            // Sets a button's bit on a press inside the window and clears it on release anywhere;
            // the mask is only updated while blocking.
            for (int button = 0; button <= 2; button++)
            {
                int mask = 1 << button;
                if (insideWindow && UnityEngine.Input.GetMouseButtonDown(button))
                    buttonsPressedInWindow |= mask;
                if (!UnityEngine.Input.GetMouseButton(button))
                    buttonsPressedInWindow &= ~mask;
            }
        }

        return blocksMouseThisFrame;
    }

    public void Open()
    {
        // Clears any stale confirmation, shows the panel, arranges it against the current root
        // size and focuses the close button.
        confirmation.Dismiss();
        IsOpen = true;
        panel.style.display = DisplayStyle.Flex;
        Arrange();
        close.Focus();
    }

    public void Close()
    {
        // Repeated calls do nothing, so Closed fires once per real close.
        if (!IsOpen) return;
        IsOpen = false;
        confirmation.Dismiss();
        root.focusController?.focusedElement?.Blur();
        // Removes an open dropdown menu so that it does not remain on screen after the panel
        // hides.
        root.panel?.visualTree.Q(null, GenericDropdownMenu.ussClassName)?.RemoveFromHierarchy();
        panel.style.display = DisplayStyle.None;
        // Stops the pending hide and hides the toast now.
        hideNotification?.Pause();
        notification.style.display = DisplayStyle.None;
        Closed?.Invoke();
    }

    /// <summary>Keeps the dialog on-screen when its resolution or saved size changes.</summary>
    private void Arrange()
    {
        float width = root.layout.width;
        float height = root.layout.height;
        // The root layout is NaN or zero before the first layout pass, so arranging is skipped
        // until it is known.
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f) return;

        // The minimum of 400 by 330 gives way when the root is smaller: a 380-wide root clamps a
        // 1080 width to 380.
        visibleSize.x = Mathf.Clamp(size.x, Mathf.Min(400f, width), width);
        visibleSize.y = Mathf.Clamp(size.y, Mathf.Min(330f, height), height);
        if (!positioned)
        {
            // The first arrange without a saved layout centers the window.
            position = new((width - visibleSize.x) / 2f, (height - visibleSize.y) / 2f);
            positioned = true;
        }
        // Keeps the whole visible panel on screen, including a position dragged past an edge.
        position.x = Mathf.Clamp(position.x, 0f, width - visibleSize.x);
        position.y = Mathf.Clamp(position.y, 0f, height - visibleSize.y);
        panel.style.left = position.x;
        panel.style.top = position.y;
        panel.style.width = visibleSize.x;
        panel.style.height = visibleSize.y;

        // Below 650 units of visible width, the sidebar is set to compact.
        navigation.SetCompact(visibleSize.x < 650f);
    }

    private void EnableDrag(VisualElement handle, bool resize)
    {
        // Each handle gets its own captured start pointer and start value.
        Vector2 startPointer = default;
        Vector2 startValue = default;
        handle.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only the left button starts a drag, and presses on the close button are left to the
            // button.
            if (evt.button != 0 || evt.target == close) return;
            startPointer = evt.position;
            startValue = resize ? visibleSize : position;
            // Pointer capture keeps move events coming when the pointer leaves the small handle.
            handle.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        });
        handle.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!handle.HasPointerCapture(evt.pointerId)) return;
            // New value is the start value plus the pointer delta; resizing starts from
            // visibleSize, so a drag begins from what is shown.
            Vector2 value = startValue + (Vector2)evt.position - startPointer;
            if (resize)
            {
                // Size may grow only into the space right of and below the window; Max keeps the
                // upper bound at least the minimum when that space is smaller.
                size.x = Mathf.Clamp(value.x, 400f,
                    Mathf.Max(400f, root.layout.width - position.x));
                size.y = Mathf.Clamp(value.y, 330f,
                    Mathf.Max(330f, root.layout.height - position.y));
            }
            else position = value;
            Arrange();
            evt.StopPropagation();
        });
        void release(int pointerId)
        {
            if (handle.HasPointerCapture(pointerId)) handle.ReleasePointer(pointerId);
        }

        handle.RegisterCallback<PointerUpEvent>(evt => release(evt.pointerId));
        handle.RegisterCallback<PointerCancelEvent>(evt => release(evt.pointerId));
    }

    private static FontAsset GetSharedFont(UiLanguage language)
    {
        // The current language's families come first, followed by those of every option, with
        // duplicates removed; this order sets the fallback priority and forms the cache key.
        string[] families = language.FontFamilies
            .Concat(UiLanguage.Options.SelectMany(option => option.FontFamilies))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string cacheKey = string.Join("|", families);
        // The bool cast also rejects a cached asset that Unity has destroyed.
        if (SharedFonts.TryGetValue(cacheKey, out FontAsset cached) && (bool)cached) return cached;
        // Loaded font assets are searched by name, so assets created under the same key are reused
        // instead of rebuilt.
        FontAsset[] existing = Resources.FindObjectsOfTypeAll<FontAsset>();

        List<FontAsset> fonts = new();
        foreach (string family in families)
        {
            string assetName = FontAssetName + "." + cacheKey + "." + family;
            FontAsset font = FindOrCreateFont(family, "Regular", assetName, existing);
            // Families that cannot be created are skipped.
            if (!font) continue;
            FontAsset bold = FindOrCreateFont(family, "Bold", assetName + ".Bold", existing);
            // Zeroes the synthetic bold settings so bold text does not also get artificial weight
            // and spacing.
            font.boldStyleWeight = font.boldStyleSpacing = 0f;

            // A bold face is linked only when the created asset reports a style name containing
            // Bold; slot 7 of the weight table is weight 700, and ReadFontAssetDefinition reloads
            // the table.
            if (bold && bold.faceInfo.styleName.Contains("Bold", StringComparison.OrdinalIgnoreCase))
            {
                font.fontWeightTable[7].regularTypeface = bold;
                font.ReadFontAssetDefinition();
            }
            fonts.Add(font);
        }
        // Returns null when no family produced a font; the constructor then leaves the default
        // font in place.
        if (fonts.Count == 0) return null;
        // The first font becomes the primary and the rest become its fallbacks in priority order.
        FontAsset first = fonts[0];
        fonts.RemoveAt(0);
        first.fallbackFontAssetTable = fonts;
        return SharedFonts[cacheKey] = first;
    }

    private static FontAsset CreateFont(string family, string face, string assetName)
    {
        // Builds a dynamic asset from an installed font family and style at sampling size 36; the
        // result is null when none matches.
        FontAsset font = FontAsset.CreateFontAsset(family, face, 36);
        if (font == null) return null;
        font.name = assetName;
        // HideAndDontSave keeps the asset out of the hierarchy and out of saving, and
        // Resources.UnloadUnusedAssets does not unload it.
        font.hideFlags = HideFlags.HideAndDontSave;
        return font;
    }

    private static FontAsset FindOrCreateFont(string family, string face, string assetName, FontAsset[] existing)
    {
        // Reuses an existing asset only on an exact name match.
        return Array.Find(existing, font => font.name == assetName) ?? CreateFont(family, face, assetName);
    }

    public void Dispose()
    {
        // Deactivates the document before destroying it and the created settings and theme; cached
        // fonts remain for other windows.
        confirmation.Dismiss();
        documentObject.SetActive(false);
        navigation.Dispose();
        UnityEngine.Object.Destroy(documentObject);
        UnityEngine.Object.Destroy(panelSettings);
        UnityEngine.Object.Destroy(theme);
    }
}
