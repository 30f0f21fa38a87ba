/*
 * Builds a vertical list of icon-and-label buttons inside a scroll view and recolors each button
 * from three kinds of state: the selected index, the hover and focus flags kept per item in the
 * tuple array, and the compact flag. A click only passes the button's index to the select
 * callback. The highlight moves only when Select is called, so the caller has to call it back. On
 * the first geometry event with a real size, the width shrinks to fit the widest label. SetCompact
 * switches between that width and an icon-only width. Icons are decoded from embedded PNG
 * resources and destroyed by Dispose.
 */
using System;
using System.IO;
using System.Reflection;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace RoomTools.UI.Controls;

internal sealed class SidebarNavigation : VisualElement, IDisposable
{
    private const int MaximumExpandedWidth = 180;
    private const int CompactWidth = 56;
    private const int ListPadding = 6;
    private const int ItemPadding = 8;
    private const int IconSize = 16;
    private const int IconGap = 8;
    private const int ScrollbarWidth = 4;
    /// <summary>
    /// These are value tuples held in an array, so SetHover and SetFocus write the flags in place
    /// through items[index]. Paint only reads a copy.
    /// </summary>
    private readonly (Button Button, Image Icon, Label Label, bool Hovered, bool Focused)[] items;
    private bool compact;
    /// <summary>
    /// This width is used whenever the sidebar is not compact. It starts at the maximum and is
    /// narrowed at most once by FitExpandedWidth.
    /// </summary>
    private float expandedWidth = MaximumExpandedWidth;
    /// <summary>
    /// A value of -1 means nothing is selected, so every item paints as unselected until Select
    /// runs.
    /// </summary>
    private int selectedIndex = -1;

    internal SidebarNavigation((string Label, string Icon)[] entries, Action<int> select)
    {
        style.width = expandedWidth; style.flexShrink = 0; style.minHeight = 0;
        style.marginLeft = 10; style.marginTop = 12; style.marginBottom = 12;
        style.backgroundColor = UiStyle.Surface; UiStyle.Round(this, 10); UiStyle.Outline(this);
        var scroll = ListControls.MakeScrollView(false);
        scroll.verticalScroller.style.width = ScrollbarWidth; scroll.verticalScroller.style.marginLeft = 0;
        scroll.contentContainer.style.paddingLeft = scroll.contentContainer.style.paddingRight = ListPadding;
        scroll.contentContainer.style.paddingTop = scroll.contentContainer.style.paddingBottom = ListPadding; Add(scroll);
        items = new (Button, Image, Label, bool, bool)[entries.Length];
        for (int i = 0; i < entries.Length; i++) {
            // The loop variable is copied so each lambda captures its own index instead of the
            // shared i.
            int itemIndex = i; var entry = entries[i]; string caption = entry.Label; string iconName = entry.Icon;
            var button = new Button(() => select(itemIndex)) { tooltip = caption };
            button.style.flexDirection = FlexDirection.Row; button.style.alignItems = Align.Center;
            button.style.justifyContent = Justify.FlexStart; button.style.flexShrink = 0; button.style.height = 32;
            // The last button has no bottom margin, so the list ends exactly at the container
            // padding.
            button.style.marginBottom = i == entries.Length - 1 ? 0 : 3;
            button.style.marginTop = button.style.marginLeft = button.style.marginRight = 0;
            button.style.paddingLeft = button.style.paddingRight = ItemPadding;
            button.style.paddingTop = button.style.paddingBottom = 0;
            UiStyle.Round(button, 7); UiStyle.Outline(button);
            // LoadIcon returns null when the resource is missing or cannot be decoded, and the
            // image then stays empty. Ignoring picking lets pointer events land on the button
            // itself.
            var icon = new Image { image = LoadIcon(iconName), pickingMode = PickingMode.Ignore };
            icon.style.width = icon.style.height = IconSize; icon.style.flexShrink = 0; button.Add(icon);
            // A zero basis with a grow of 1 makes the label fill only the width left after the
            // icon, so long captions truncate instead of widening the button.
            var label = UiStyle.MakeLabel(caption, 12, UiStyle.Muted); label.style.flexGrow = 1; label.style.flexBasis = 0;
            label.style.marginLeft = IconGap; label.style.marginRight = 0;
            label.style.paddingLeft = label.style.paddingRight = 0;
            label.style.unityTextAlign = TextAnchor.MiddleLeft; UiStyle.Truncate(label); button.Add(label);
            scroll.Add(button); items[i] = (button, icon, label, false, false);
            button.RegisterCallback<PointerEnterEvent>(_ => SetHover(itemIndex, true));
            button.RegisterCallback<PointerLeaveEvent>(_ => SetHover(itemIndex, false));
            button.RegisterCallback<FocusInEvent>(_ => SetFocus(itemIndex, true));
            button.RegisterCallback<FocusOutEvent>(_ => SetFocus(itemIndex, false));
            // This paints the starting colors; selectedIndex is still -1 here.
            Paint(itemIndex);
        }
        RegisterCallback<GeometryChangedEvent>(FitExpandedWidth);
    }

    private void FitExpandedWidth(GeometryChangedEvent evt)
    {
        // The handler returns without unregistering in compact mode or before layout gives a real
        // size, so it tries again on a later geometry change.
        if (compact || evt.newRect.width <= 0f || evt.newRect.height <= 0f) return;
        // The sidebar opens already flush with its widest entry; a gap on the
        // right would look broken.
        float width = 0f;
        foreach (var (_, _, label, _, _) in items)
            width = Mathf.Max(width, label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x);
        // The decoration adds up to 12 + 16 + 16 + 8 + 4 + 4 = 60. For example, a widest label
        // measuring 87.3 gives Ceil 88 + 60 = 148, while a label of 130 gives 190, which is capped
        // at 180.
        const int decoration = ListPadding * 2 + ItemPadding * 2 + IconSize + IconGap + ScrollbarWidth + 4;
        expandedWidth = Mathf.Min(MaximumExpandedWidth, Mathf.Ceil(width) + decoration);
        style.width = expandedWidth;
        // Fitting happens once; after this, later resizes keep expandedWidth.
        UnregisterCallback<GeometryChangedEvent>(FitExpandedWidth);
    }

    internal void Select(int index)
    {
        int previous = selectedIndex;
        selectedIndex = index;
        // The old item is repainted first to drop its highlight. Passing the current index again
        // just repaints that item.
        if (previous >= 0 && previous != index) Paint(previous);
        Paint(index);
    }

    internal void SetCompact(bool value)
    {
        if (compact == value) return;
        compact = value;
        // If the fit has not run yet, expanding restores the 180 maximum.
        style.width = compact ? CompactWidth : expandedWidth;
        for (int i = 0; i < items.Length; i++) {
            var item = items[i];
            // With labels hidden and horizontal padding removed, the icon sits centered in the
            // 56-wide strip.
            item.Label.style.display = compact ? DisplayStyle.None : DisplayStyle.Flex;
            item.Button.style.justifyContent = compact ? Justify.Center : Justify.FlexStart;
            item.Button.style.paddingLeft = item.Button.style.paddingRight = compact ? 0 : ItemPadding;
            Paint(i);
        }
    }

    private void SetHover(int index, bool hovered)
    {
        items[index].Hovered = hovered; Paint(index);
    }

    private void SetFocus(int index, bool focused)
    {
        items[index].Focused = focused; Paint(index);
    }

    private void Paint(int index)
    {
        var item = items[index];
        bool selected = index == selectedIndex;
        // Selection beats hover for the background.
        item.Button.style.backgroundColor = selected ? UiStyle.AccentBackground
            : item.Hovered ? UiStyle.SidebarBackground : UiStyle.Surface;
        // The outline priority is focus, then selection, then the base divider, which is cleared
        // in compact mode.
        var outline = compact ? Color.clear : UiStyle.Divider;
        if (selected) outline = UiStyle.SelectionOutline;
        if (item.Focused) outline = UiStyle.Accent;
        UiStyle.SetOutlineColor(item.Button, outline);
        item.Icon.tintColor = selected ? UiStyle.Accent : UiStyle.Muted;
        item.Label.style.color = selected ? UiStyle.Accent : UiStyle.Muted;
    }

    private static Texture2D LoadIcon(string name)
    {
        // The resource name is built from the icon name. For example, "home" looks up
        // "RoomTools.MenuIcons.home.png".
        using var stream = typeof(SidebarNavigation).Assembly
            .GetManifestResourceStream("RoomTools.MenuIcons." + name + ".png");
        if (stream == null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // LoadImage resizes the texture to the decoded image, so the starting 2 by 2 size does not
        // last.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
            name = "RoomTools.Navigation." + name, wrapMode = TextureWrapMode.Clamp
        };
        // Passing true makes the texture non-readable after upload. On a failed decode the native
        // texture is destroyed so it does not linger.
        if (ImageConversion.LoadImage(texture, memory.ToArray(), true)) return texture;
        Object.Destroy(texture); return null;
    }

    public void Dispose()
    {
        // The icon textures were created by this class, so it destroys them here.
        foreach (var item in items) Object.Destroy(item.Icon.image);
    }
}
