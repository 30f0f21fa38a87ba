/*
 * Builds buttons in two styles: framed buttons coloured by tone that draw a soft drop shadow while
 * hovered or marked selected, and flat outlined buttons that swap their background on hover and
 * press. Selection lives in a USS class that both the shadow check and SetButtonSelected use, so a
 * selected button keeps its shadow with no pointer over it. Shade blends a colour toward the ink
 * colour to derive the default hover and press fills for flat buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls
{
    internal static class Buttons
    {
        private const string SelectedClass = "roomtools-selected";

        internal enum ButtonTone
        {
            Standard,
            Primary,
            Caution,
            Destructive
        }

        /// <summary>
        /// Each tone maps to a background and text colour pair; any value not listed falls back to
        /// the standard surface and ink pair.
        /// </summary>
        internal static Button MakeButton(string caption, Action action, ButtonTone tone = ButtonTone.Standard)
        {
            var (background, foreground) = tone switch
            {
                ButtonTone.Primary => (RoomTools.UI.Styling.UiStyle.Accent, RoomTools.UI.Styling.UiStyle.Surface),
                ButtonTone.Caution => (RoomTools.UI.Styling.UiStyle.WarningBackground, RoomTools.UI.Styling.UiStyle.Warning),
                ButtonTone.Destructive => (RoomTools.UI.Styling.UiStyle.DangerBackground, RoomTools.UI.Styling.UiStyle.Danger),
                _ => (RoomTools.UI.Styling.UiStyle.Surface, RoomTools.UI.Styling.UiStyle.Ink)
            };
            return MakeButton(caption, action, background, foreground);
        }

        internal static Button MakeButton(string caption, Action action, Color background, Color foreground)
        {
            // Rich text is off so captions show literally and markup in them is not interpreted.
            var button = new Button(action)
            {
                text = caption,
                enableRichText = false
            };
            RoomTools.UI.Styling.UiStyle.StyleControlFrame(button, background);
            button.style.color = foreground;
            button.style.fontSize = 12;
            button.style.minWidth = 60;
            button.style.paddingLeft = 12;
            button.style.paddingRight = 12;
            button.style.whiteSpace = WhiteSpace.NoWrap;
            button.style.unityTextAlign = TextAnchor.MiddleCenter;
            // Each button gets its own hovered flag captured by the closures below; SetHovered
            // updates it and forces a repaint so the shadow check reruns.
            bool hovered = false;
            button.RegisterCallback<PointerEnterEvent>(_ => SetHovered(true));
            button.RegisterCallback<PointerLeaveEvent>(_ => SetHovered(false));
            button.generateVisualContent += context =>
            {
                // No shadow when the button is disabled anywhere up its hierarchy, or when it is
                // neither hovered nor carrying the selected class.
                if (!button.enabledInHierarchy || !(hovered || button.ClassListContains(SelectedClass))) return;
                DrawShadow(context.painter2D, button.layout.size);
            };

            void SetHovered(bool value)
            {
                hovered = value;
                button.MarkDirtyRepaint();
            }
            return button;
        }

        /// <summary>
        /// Toggles the selected class and background together; without caller colours an unselected
        /// button goes transparent and a selected one takes the surface colour. The repaint makes
        /// the shadow appear or vanish right away.
        /// </summary>
        internal static void SetButtonSelected(this Button button, bool selected, Color? idle = null, Color? active = null)
        {
            button.EnableInClassList(SelectedClass, selected);
            button.style.backgroundColor = selected ? (active ?? RoomTools.UI.Styling.UiStyle.Surface) : (idle ?? Color.clear);
            button.MarkDirtyRepaint();
        }

        private static void DrawShadow(Painter2D painter, Vector2 size)
        {
            // Buttons under 14 units in either direction get no shadow.
            if (size.x < 14f || size.y < 14f)
                return;
            // Three faint passes with insets 3, 2 and 1 overlap, so tint builds up closer to the
            // button: a spot reached by all three gets about three times the 0.025 alpha.
            for (int inset = 3; inset >= 1; --inset)
            {
                painter.fillColor = new Color(0.06f, 0.09f, 0.16f, 0.025f);
                painter.BeginPath();
                // The outer shape reaches inset units left and right and inset plus one below but
                // not above; for inset 3 it spans x from -3 to width+3 and y from 0 to height+4
                // with radius 9. The second path is the button's own outline, and odd-even filling
                // leaves its inside empty so only the ring outside the button is tinted.
                RoundedPath(-inset, 0f, size.x + inset, size.y + inset + 1f, 6 + inset);
                RoundedPath(0f, 0f, size.x, size.y, 6f);
                painter.Fill(FillRule.OddEven);
            }
            void RoundedPath(float left, float top, float right, float bottom, float radius)
            {
                // Starts past the top-left rounding and arcs through each corner in turn,
                // clockwise.
                painter.MoveTo(new Vector2(left + radius, top));
                painter.ArcTo(new Vector2(right, top), new Vector2(right, bottom), radius);
                painter.ArcTo(new Vector2(right, bottom), new Vector2(left, bottom), radius);
                painter.ArcTo(new Vector2(left, bottom), new Vector2(left, top), radius);
                painter.ArcTo(new Vector2(left, top), new Vector2(right, top), radius);
                painter.ClosePath();
            }
        }

        internal static Button MakeFlatButton(string caption, Action action, Color fill, Color ink, Color edge, Color? hover = null, Color? pressed = null)
        {
            var button = new Button(action)
            {
                text = caption,
                enableRichText = false
            };
            StyleFlatButton(button, fill, ink, edge);
            // Default hover and pressed fills are the base fill moved 8% and 16% toward ink.
            var hoverFill = hover ?? Shade(fill, 0.08f);
            var pressedFill = pressed ?? Shade(fill, 0.16f);
            button.RegisterCallback<PointerEnterEvent>(_ => button.style.backgroundColor = hoverFill);
            button.RegisterCallback<PointerLeaveEvent>(_ => button.style.backgroundColor = fill);
            // Registered for the trickle-down phase so the handler sees the press on its way down,
            // before handlers on the button itself; only the primary button (0) shows the pressed
            // fill.
            button.RegisterCallback<PointerDownEvent>(change =>
            {
                if (change.button == 0)
                    button.style.backgroundColor = pressedFill;
            }, TrickleDown.TrickleDown);
            // On release the fill returns to hover if the pointer is still inside the button,
            // otherwise to the base fill.
            button.RegisterCallback<PointerUpEvent>(change =>
                button.style.backgroundColor = button.worldBound.Contains(change.position) ? hoverFill : fill,
                TrickleDown.TrickleDown);
            return button;
        }

        /// <summary>
        /// Accepts any TextElement so other text elements can share the flat look; sizing is fixed
        /// at 30 units high with a 5-unit right margin between neighbours.
        /// </summary>
        internal static void StyleFlatButton(TextElement element, Color fill, Color ink, Color edge)
        {
            element.style.height = 30;
            element.style.minWidth = 60;
            element.style.marginTop = element.style.marginBottom = 1;
            element.style.marginLeft = 0;
            element.style.marginRight = 5;
            element.style.paddingLeft = element.style.paddingRight = 6;
            element.style.paddingTop = element.style.paddingBottom = 0;
            element.style.backgroundColor = fill;
            element.style.color = ink;
            element.style.fontSize = 12;
            element.style.unityTextAlign = TextAnchor.MiddleCenter;
            element.style.unityFontStyleAndWeight = FontStyle.Normal;
            RoomTools.UI.Styling.UiStyle.Outline(element);
            element.style.borderLeftColor = element.style.borderRightColor = element.style.borderBottomColor = element.style.borderTopColor = edge;
            RoomTools.UI.Styling.UiStyle.Round(element, 8);
        }

        internal static Color Shade(Color color, float amount)
        {
            // Amount 0 returns the colour unchanged and 1 returns ink; 0.08 moves each channel 8%
            // of the way.
            return Color.Lerp(color, RoomTools.UI.Styling.UiStyle.Ink, amount);
        }
    }
}
