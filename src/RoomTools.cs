/*
 * Starts the RoomTools runtime from a BepInEx plugin, passes Unity lifecycle events on to it, and
 * provides the UI Toolkit styling helpers and colour themes. The plugin creates the runtime in
 * Awake, ticks it every LateUpdate, resets it on each active-scene change and disposes it on
 * destroy. Every forward is null-conditional, so nothing reaches the runtime once it is cleared.
 * UiStyle holds fixed palette colours, text and control sizes, and factories for labels, rows and
 * cards; its accent colours are computed on each read from the current UiTheme. UiTheme is a fixed
 * table of three themes keyed by string, and IndexOf maps unknown keys to the first entry.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace RoomTools
{
    /// <summary>
    /// Both dependencies are soft, so the plugin loads whether or not those plugins are installed.
    /// The second id comes from a constant rather than a literal.
    /// </summary>
    [BepInPlugin(PluginId, "RoomTools", "0.0.1")]
    [BepInDependency("Vippy.ScalerCore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Features.Players.CarryFriendSettings.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class RoomToolsPlugin : BaseUnityPlugin
    {
        private const string PluginId = "alnoren.roomtools";

        /// <summary>
        /// Owned by this plugin: assigned in Awake and set to null after Dispose in OnDestroy, so
        /// later frame or scene callbacks skip work.
        /// </summary>
        private Plugin.RoomToolsRuntime runtime;

        private void Awake()
        {
            // The scene handler is subscribed only after Start returns, so a scene change cannot
            // be forwarded before the runtime exists.
            runtime = Plugin.RoomToolsRuntime.Start(Config, Logger, transform, PluginId, Info.Metadata.Version.ToString());
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so Tick sees the state other
            // scripts changed during that frame.
            runtime?.Tick();
        }

        private void OnSceneChanged(Scene previous, Scene current)
        {
            // Both scene arguments are ignored, so every active-scene change triggers the same
            // reset.
            runtime?.ResetScene();
        }

        private void OnDestroy()
        {
            // Unsubscribing before Dispose means the static SceneManager event no longer
            // references this plugin and cannot call into a disposed runtime.
            SceneManager.activeSceneChanged -= OnSceneChanged;
            runtime?.Dispose();
            runtime = null;
        }
    }
}

namespace RoomTools.UI.Styling
{
    /// <summary>
    /// The fixed colours are static readonly rather than const because Color values cannot be
    /// compile-time constants.
    /// </summary>
    internal static class UiStyle
    {
        internal static readonly Color Ink = new Color32(15, 23, 42, 255);
        internal static readonly Color Muted = new Color32(71, 85, 105, 255);
        internal static readonly Color Surface = new Color32(255, 255, 255, 255);
        internal static readonly Color WindowBackground = new Color32(248, 250, 252, 255);
        internal static readonly Color SidebarBackground = new Color32(241, 245, 249, 255);
        internal static readonly Color Divider = new Color32(226, 232, 240, 255);
        internal static readonly Color PositiveBackground = new Color32(224, 244, 235, 255);
        internal static readonly Color Positive = new Color32(17, 105, 81, 255);
        internal static readonly Color Danger = new Color32(155, 42, 52, 255);
        internal static readonly Color DangerBackground = new Color32(255, 239, 240, 255);
        internal static readonly Color Warning = new Color32(139, 66, 14, 255);
        internal static readonly Color WarningBackground = new Color32(255, 241, 220, 255);
        internal static readonly Color DisabledInk = new Color32(100, 116, 139, 255);
        internal static readonly Color RedFill = new Color32(220, 38, 38, 255);
        internal static readonly Color RedHover = new Color32(185, 28, 28, 255);
        internal static readonly Color RedPressed = new Color32(153, 27, 27, 255);

        /// <summary>
        /// This is a mutable global. The accent properties below read it on every access, so
        /// elements styled after a change get the new colours, while existing elements keep the
        /// values already assigned to them.
        /// </summary>
        internal static UiTheme Theme { get; set; } = UiTheme.Default;
        internal static Color Accent => Theme.Accent;
        internal static Color AccentBackground => Theme.Selection;
        /// <summary>
        /// Lerp at 0.45 sits 45% of the way from Divider to Accent, which gives an outline softer
        /// than the full accent.
        /// </summary>
        internal static Color SelectionOutline => Color.Lerp(Divider, Accent, 0.45f);
        /// <summary>
        /// Hover sits 16% and pressed 27% of the way from Tint toward Accent, so pressed is always
        /// further toward Accent than hover.
        /// </summary>
        internal static Color AccentHover => Color.Lerp(Theme.Tint, Theme.Accent, 0.16f);
        internal static Color AccentPressed => Color.Lerp(Theme.Tint, Theme.Accent, 0.27f);
        internal const int SmallText = 11;
        internal const int BodyText = 12;
        internal const int SectionTitle = 15;
        internal const int PageTitle = 20;
        internal const int ControlHeight = 32;
        private const int ControlRadius = 8;

        internal static Label MakeLabel(string value, int size, Color color)
        {
            var label = new Label(value);
            // Rich text is off, so captions show tags literally. Ignoring picking lets pointer
            // events pass through the label to the elements beneath it.
            label.enableRichText = false;
            label.pickingMode = PickingMode.Ignore;
            label.style.fontSize = size;
            label.style.color = color;
            return label;
        }

        internal static Label MakeStatusBadge()
        {
            // Starts empty and muted with no background; callers set the text and colours later.
            var label = MakeLabel(string.Empty, SmallText, Muted);
            Truncate(label);
            // FlexStart keeps the badge only as wide as its text instead of stretching it. The
            // 100% max width, together with Truncate, adds an ellipsis when the text overflows the
            // parent.
            label.style.alignSelf = Align.FlexStart;
            label.style.maxWidth = Length.Percent(100f);
            label.style.paddingLeft = label.style.paddingRight = 5f;
            label.style.paddingTop = label.style.paddingBottom = 2f;
            Round(label, 4);
            return label;
        }

        internal static Label MakeHeading(string caption, int size = SectionTitle)
        {
            var label = MakeLabel(caption, size, Ink);
            label.style.marginBottom = 8f;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            // Headings wrap onto new lines, unlike row captions, which are truncated.
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        internal static Label MakePageTitle(string caption)
        {
            var title = MakeHeading(caption, PageTitle);
            // A shrink of 0 keeps the title at full height when the page column runs out of space.
            title.style.flexShrink = 0f;
            title.style.marginBottom = 12f;
            return title;
        }

        internal static VisualElement MakeActionRow() =>
            new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, alignItems = Align.Center } };

        /// <summary>
        /// Appends the row to parent and returns it, so the caller can add its control after the
        /// caption. SpaceBetween then pushes that control to the far edge. Pass first as true to
        /// omit the divider above the top row of a group.
        /// </summary>
        internal static VisualElement MakeControlRow(VisualElement parent, string caption, bool first = false)
        {
            var row = MakeActionRow();
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.minHeight = 44f;
            row.style.flexShrink = 0f;
            row.style.paddingTop = row.style.paddingBottom = 5f;
            row.style.borderTopWidth = first ? 0f : 1f;
            row.style.borderTopColor = Divider;
            var label = MakeLabel(caption, BodyText, Ink);
            Truncate(label);
            label.style.flexShrink = 0f;
            label.style.maxWidth = Length.Percent(100f);
            label.style.paddingRight = 12f;
            // The tooltip shows the whole caption, because the visible text may be cut off by the
            // ellipsis.
            label.tooltip = caption;
            row.Add(label);
            parent.Add(row);
            return row;
        }

        /// <summary>
        /// A min width of 0 lets the flex item shrink below its text width; without it the element
        /// would not shrink enough to overflow, and no ellipsis would appear.
        /// </summary>
        internal static void Truncate(this TextElement element)
        {
            element.style.minWidth = 0f;
            element.style.overflow = Overflow.Hidden;
            element.style.whiteSpace = WhiteSpace.NoWrap;
            element.style.textOverflow = TextOverflow.Ellipsis;
        }

        internal static void SetControlEnabled(this VisualElement control, bool enabled)
        {
            control.SetEnabled(enabled);
            // On top of SetEnabled's disabled state, opacity is halved to dim the control.
            control.style.opacity = enabled ? 1f : 0.5f;
        }

        internal static void Outline(VisualElement element)
        {
            var style = element.style;
            style.borderTopWidth = style.borderRightWidth = style.borderBottomWidth = style.borderLeftWidth = 1f;
            SetOutlineColor(element, Divider);
        }

        internal static void SetOutlineColor(VisualElement element, Color color)
        {
            var style = element.style;
            style.borderTopColor = style.borderRightColor = style.borderBottomColor = style.borderLeftColor = color;
        }

        internal static void StyleControlFrame(VisualElement control, Color background)
        {
            // The frame is 32 units tall with an 8-unit corner radius and a 1-unit Divider border
            // on every side.
            control.style.height = ControlHeight;
            control.style.backgroundColor = background;
            Round(control, ControlRadius);
            Outline(control);
        }

        internal static VisualElement MakeCard()
        {
            var card = new VisualElement();
            StyleCard(card);
            return card;
        }

        internal static void StyleCard(VisualElement card)
        {
            card.style.backgroundColor = Surface;
            card.style.paddingLeft = card.style.paddingRight = 12f;
            card.style.paddingTop = card.style.paddingBottom = 10f;
            card.style.marginBottom = 8f;
            Round(card, ControlRadius);
            Outline(card);
        }

        internal static void Round(VisualElement element, int radius)
        {
            element.style.borderTopLeftRadius = element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = radius;
        }
    }

    internal sealed class UiTheme
    {
        /// <summary>
        /// This is a property, so Options is read on each call rather than captured once.
        /// </summary>
        internal static UiTheme Default => Options[0];

        internal static readonly UiTheme[] Options =
        {
            new UiTheme("skyBlue", "themeSkyBlue", new Color32(0, 155, 226, 255), new Color32(0, 98, 149, 255)),
            new UiTheme("jadeGreen", "themeJadeGreen", new Color32(36, 157, 120, 255), new Color32(12, 106, 79, 255)),
            new UiTheme("irisPurple", "themeIrisPurple", new Color32(144, 112, 210, 255), new Color32(94, 62, 159, 255))
        };

        /// <summary>
        /// Static initializers run in textual order, so Options must stay above Keys, or Select
        /// would run on a null array.
        /// </summary>
        internal static readonly string[] Keys = Options.Select(theme => theme.Key).ToArray();

        private UiTheme(string key, string caption, Color tint, Color accent)
        {
            Key = key;
            Caption = caption;
            Tint = tint;
            Accent = accent;
            // Lerp at 0.12 gives a colour that is 88% white and 12% tint, a pale wash used as the
            // selection background.
            Selection = Color.Lerp(Color.white, tint, 0.12f);
        }

        internal string Key { get; }
        internal string Caption { get; }
        internal Color Tint { get; }
        internal Color Accent { get; }
        internal Color Selection { get; }

        /// <summary>
        /// Example: "jadeGreen" gives 1, while an unknown or null key makes Array.IndexOf return
        /// -1, which Math.Max raises to 0, the default theme.
        /// </summary>
        internal static int IndexOf(string key) => Math.Max(0, Array.IndexOf(Keys, key));
    }
}
