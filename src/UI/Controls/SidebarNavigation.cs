/*
 * Builds a vertical menu of icon-and-caption buttons inside a scroll view, each with a hidden
 * notification dot, and reports clicks by index through the select callback without moving its own
 * highlight. The owner calls Select to move the highlight, SetBadge to show dots and SetCompact to
 * collapse to icons only. Every look change goes through Paint, which reads each item's hover and
 * focus flags together with the shared selected index and compact flag. When the panel first gets
 * a real size, it narrows its expanded width to fit the longest caption. Dispose frees the icon
 * textures it loaded.
 */
using System.IO;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    internal sealed class SidebarNavigation : VisualElement, System.IDisposable
    {
        private const int MaximumExpandedWidth = 180;
        private const int CompactWidth = 56;
        private const int ListPadding = 6;
        private const int ItemPadding = 8;
        private const int IconSize = 16;
        private const int IconGap = 8;
        private const int ScrollbarWidth = 4;
        /// <summary>
        /// Hovered and Focused are written straight into the array elements, which works because an
        /// array element of a value tuple is changed in place; copying an element to a local first
        /// would lose the change.
        /// </summary>
        private readonly (Button Button, Image Icon, Label Label, VisualElement Badge, bool Hovered, bool Focused)[] items;
        /// <summary>
        /// Wanted dot visibility per item, kept apart from the dot's display so that leaving
        /// compact mode can bring the dots back.
        /// </summary>
        private readonly bool[] badges;
        private bool compact;
        /// <summary>
        /// Starts at the 180 cap and is narrowed once by FitExpandedWidth; it is restored whenever
        /// compact mode is turned off.
        /// </summary>
        private float expandedWidth = MaximumExpandedWidth;
        private int selectedIndex = -1;

        internal SidebarNavigation((string Caption, string Icon)[] entries, System.Action<int> select)
        {
            style.width = expandedWidth;
            style.flexShrink = 0;
            style.minHeight = 0;
            style.marginLeft = 10;
            style.marginTop = 12;
            style.marginBottom = 12;
            style.backgroundColor = UiStyle.Surface;
            UiStyle.Round(this, 10);
            UiStyle.Outline(this);

            ScrollView scroll = ListControls.MakeScrollView(false);
            scroll.verticalScroller.style.width = ScrollbarWidth;
            scroll.verticalScroller.style.marginLeft = 0;
            scroll.contentContainer.style.paddingLeft =
                scroll.contentContainer.style.paddingRight = ListPadding;
            scroll.contentContainer.style.paddingTop =
                scroll.contentContainer.style.paddingBottom = ListPadding;
            Add(scroll);

            items = new (Button, Image, Label, VisualElement, bool, bool)[entries.Length];
            badges = new bool[items.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                // Each click and event lambda captures its own copy of the loop index.
                int itemIndex = i;
                (string caption, string icon) = entries[i];
                Button button = new Button(() => select(itemIndex)) { tooltip = caption };
                button.style.flexDirection = FlexDirection.Row;
                button.style.alignItems = Align.Center;
                button.style.justifyContent = Justify.FlexStart;
                button.style.flexShrink = 0;
                button.style.height = 32;
                // The last button has no bottom margin, so the list ends flush with the padding.
                button.style.marginBottom = i == entries.Length - 1 ? 0 : 3;
                button.style.marginTop = button.style.marginLeft = button.style.marginRight = 0;
                button.style.paddingLeft = button.style.paddingRight = ItemPadding;
                button.style.paddingTop = button.style.paddingBottom = 0;
                UiStyle.Round(button, 7);
                UiStyle.Outline(button);

                // The image and the dot ignore picking, so pointer events target the button; a
                // missing or undecodable icon leaves the image empty.
                Image image = new Image { image = LoadIcon(icon), pickingMode = PickingMode.Ignore };
                image.style.width = image.style.height = IconSize;
                image.style.flexShrink = 0;
                button.Add(image);

                Label label = UiStyle.MakeLabel(caption, 12, UiStyle.Muted);
                label.style.flexGrow = 1;
                label.style.flexBasis = 0;
                label.style.marginLeft = IconGap;
                label.style.marginRight = 0;
                label.style.paddingLeft = label.style.paddingRight = 0;
                label.style.unityTextAlign = TextAnchor.MiddleLeft;
                UiStyle.Truncate(label);
                button.Add(label);

                VisualElement badge = new VisualElement { pickingMode = PickingMode.Ignore };
                badge.style.width = badge.style.height = 7;
                badge.style.marginLeft = 5;
                badge.style.flexShrink = 0;
                badge.style.backgroundColor = UiStyle.Accent;
                badge.style.display = DisplayStyle.None;
                UiStyle.Round(badge, 4);
                button.Add(badge);

                scroll.Add(button);
                items[i] = (button, image, label, badge, false, false);
                button.RegisterCallback<PointerEnterEvent>(_ => SetHover(itemIndex, true));
                button.RegisterCallback<PointerLeaveEvent>(_ => SetHover(itemIndex, false));
                button.RegisterCallback<FocusInEvent>(_ => SetFocus(itemIndex, true));
                button.RegisterCallback<FocusOutEvent>(_ => SetFocus(itemIndex, false));
                Paint(itemIndex);
            }

            RegisterCallback<GeometryChangedEvent>(FitExpandedWidth);
        }

        /// <summary>
        /// Fits the expanded width to the widest caption only once. It returns early while compact
        /// or while the panel has no size, and stays registered until a later change passes those
        /// checks. After one successful pass it unregisters, so later caption changes are not
        /// refitted.
        /// </summary>
        private void FitExpandedWidth(GeometryChangedEvent evt)
        {
            if (compact || evt.newRect.width <= 0 || evt.newRect.height <= 0) { return; }
            float widest = 0;
            foreach ((Button _, Image _, Label label, VisualElement _, bool _, bool _) in items)
            {
                float width = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0,
                    VisualElement.MeasureMode.Undefined).x;
                widest = Mathf.Max(widest, width);
            }
            // Fixed space around the text is 12 list padding, 16 item padding, 16 icon, 8 gap, 4
            // scrollbar and 4 spare, 60 in all. A widest caption of 97.3 gives 98 + 60 = 158; one
            // of 130 gives 190, which is capped to 180.
            int chrome = ListPadding * 2 + ItemPadding * 2 + IconSize + IconGap + ScrollbarWidth + 4;
            expandedWidth = Mathf.Min(MaximumExpandedWidth, Mathf.Ceil(widest) + chrome);
            style.width = expandedWidth;
            UnregisterCallback<GeometryChangedEvent>(FitExpandedWidth);
        }

        /// <summary>
        /// Moves the highlight without calling the select callback. Only the old and new items are
        /// repainted; a previous of -1, or the same index, skips the extra paint.
        /// </summary>
        internal void Select(int index)
        {
            int previous = selectedIndex;
            selectedIndex = index;
            if (previous >= 0 && previous != index) { Paint(previous); }
            Paint(index);
        }

        /// <summary>
        /// While compact the dot stays hidden, but the wanted state is stored, and
        /// SetCompact(false) shows it again.
        /// </summary>
        internal void SetBadge(int index, bool visible)
        {
            badges[index] = visible;
            items[index].Badge.style.display = visible && !compact ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Switches between the fitted width and a 56 wide icon column, hiding captions and dots
        /// and centering icons when compact; calling it with the current state does nothing.
        /// </summary>
        internal void SetCompact(bool value)
        {
            if (compact == value) { return; }
            compact = value;
            style.width = compact ? CompactWidth : expandedWidth;
            for (int i = 0; i < items.Length; i++)
            {
                (Button button, _, Label label, VisualElement badge, _, _) = items[i];
                label.style.display = compact ? DisplayStyle.None : DisplayStyle.Flex;
                badge.style.display = compact || !badges[i] ? DisplayStyle.None : DisplayStyle.Flex;
                button.style.justifyContent = compact ? Justify.Center : Justify.FlexStart;
                button.style.paddingLeft = button.style.paddingRight = compact ? 0 : ItemPadding;
                Paint(i);
            }
        }

        private void SetHover(int index, bool hovered)
        {
            items[index].Hovered = hovered;
            Paint(index);
        }

        private void SetFocus(int index, bool focused)
        {
            items[index].Focused = focused;
            Paint(index);
        }

        /// <summary>
        /// Outline priority runs focus, then selection, then the base look, which is no outline
        /// when compact and the divider colour otherwise. Hover changes only the background, and
        /// never on the selected item.
        /// </summary>
        private void Paint(int index)
        {
            (Button button, Image icon, Label label, VisualElement _, bool hovered, bool focused) = items[index];
            bool selected = index == selectedIndex;
            button.style.backgroundColor = selected
                ? UiStyle.AccentBackground
                : hovered ? UiStyle.SidebarBackground : UiStyle.Surface;
            Color outline = compact ? Color.clear : UiStyle.Divider;
            if (selected) { outline = UiStyle.SelectionOutline; }
            if (focused) { outline = UiStyle.Accent; }
            UiStyle.SetOutlineColor(button, outline);
            icon.tintColor = selected ? UiStyle.Accent : UiStyle.Muted;
            label.style.color = selected ? UiStyle.Accent : UiStyle.Muted;
        }

        /// <summary>
        /// Reads the embedded PNG RoomTools.MenuIcons.&lt;name&gt;.png and returns null when it is
        /// absent or fails to decode, destroying the unused texture in that case; decoding replaces
        /// the 2 by 2 size and leaves the pixels unreadable from script.
        /// </summary>
        private static Texture2D LoadIcon(string name)
        {
            using Stream stream = typeof(SidebarNavigation).Assembly.GetManifestResourceStream(
                "RoomTools.MenuIcons." + name + ".png");
            if (stream == null) { return null; }
            using MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RoomTools.Navigation." + name };
            texture.wrapMode = TextureWrapMode.Clamp;
            if (ImageConversion.LoadImage(texture, memory.ToArray(), true)) { return texture; }
            Object.Destroy(texture);
            return null;
        }

        /// <summary>
        /// Destroys the icon textures this instance created; the menu frees them nowhere else, so
        /// the owner must call this when discarding it.
        /// </summary>
        public void Dispose()
        {
            foreach ((Button _, Image icon, Label _, VisualElement _, bool _, bool _) in items)
            {
                Object.Destroy(icon.image);
            }
        }
    }
}
