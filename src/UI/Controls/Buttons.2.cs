/*
 * Builds UI Toolkit buttons in two styles: framed buttons whose colors come from a tone, and flat
 * buttons that swap their fill on hover and press. A framed button draws a soft shadow only while
 * it is enabled and is either hovered or carries the selected class. SetButtonSelected toggles
 * that class and the background, and each hover or selection change requests a repaint so the
 * shadow appears or clears. Flat buttons take their sizing, border and rounding from
 * StyleFlatButton, and Shade supplies any hover or pressed fills the caller leaves out.
 */
using System;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;
namespace RoomTools.UI.Controls;
// Simple buttons shared by panels and overlays.
internal static class Buttons
{
    internal enum ButtonTone
    {
        Standard,
        Primary,
        Caution,
        Destructive
    }

    private const string SelectedClass = "roomtools-selected";

    /// <summary>
    /// Maps a tone to a background and text color pair. Standard and any unlisted value fall
    /// through to the surface-on-ink pair.
    /// </summary>
    internal static Button MakeButton(string caption, Action action, ButtonTone tone = ButtonTone.Standard)
    {
        Color background, foreground;
        (background, foreground) = tone switch
        {
            ButtonTone.Primary => (UiStyle.Accent, UiStyle.Surface),
            ButtonTone.Caution => (UiStyle.WarningBackground, UiStyle.Warning),
            ButtonTone.Destructive => (UiStyle.DangerBackground, UiStyle.Danger),
            _ => (UiStyle.Surface, UiStyle.Ink),
        };
        return MakeButton(caption, action, background, foreground);
    }

    internal static Button MakeButton(string caption, Action action, Color background, Color foreground)
    {
        var button = new Button(action) { text = caption };
        // Markup in the caption shows as literal text instead of being parsed.
        button.enableRichText = false;
        UiStyle.StyleControlFrame(button, background);
        button.style.color = foreground;
        button.style.fontSize = 12;
        button.style.minWidth = 60;
        button.style.paddingLeft = 12;
        button.style.paddingRight = 12;
        button.style.whiteSpace = WhiteSpace.NoWrap;
        button.style.unityTextAlign = TextAnchor.MiddleCenter;
        // Both pointer callbacks and the draw callback capture this local, so each button keeps
        // its own hover flag.
        var hovered = false;
        button.RegisterCallback<PointerEnterEvent>(_ => SetHovered(true));
        button.RegisterCallback<PointerLeaveEvent>(_ => SetHovered(false));
        button.generateVisualContent += context =>
        {
            // Nothing is drawn for a disabled button, or for one that is neither hovered nor
            // selected.
            if (!button.enabledInHierarchy || (!hovered && !button.ClassListContains(SelectedClass)))
            {
                return;
            }

            DrawShadow(context.painter2D, button.layout.size);
        };
        return button;

        void SetHovered(bool value)
        {
            hovered = value;
            // The repaint is needed because the draw callback reads the hover flag only when
            // content is regenerated.
            button.MarkDirtyRepaint();
        }
    }

    // The shadow is part of the control itself so reused rows and rebuilt panels share it.
    internal static void SetButtonSelected(
        Button button,
        bool selected,
        Color? idle = null,
        Color? active = null)
    {
        button.EnableInClassList(SelectedClass, selected);
        // The nested conditional reads as selected ? (active ?? Surface) : (idle ?? clear), so an
        // unselected button with no idle color becomes transparent.
        button.style.backgroundColor = selected ? active ?? UiStyle.Surface : idle ?? Color.clear;
        button.MarkDirtyRepaint();
    }

    private static void DrawShadow(Painter2D painter, Vector2 size)
    {
        // Buttons smaller than 14 units in either dimension get no shadow.
        if (size.x < 14 || size.y < 14)
        {
            return;
        }

        // Three faint rings are drawn, from offset 3 down to 1. Where they overlap, their alpha
        // adds up, so the shadow is darkest next to the button edge.
        for (var offset = 3; offset >= 1; offset--)
        {
            painter.fillColor = new Color(0.06f, 0.09f, 0.16f, 0.025f);
            painter.BeginPath();
            // The outer rectangle starts at top 0, so no shadow shows above the button. For
            // example, with offset 3 and a 100x30 button, the outer rectangle spans x -3..103 and
            // y 0..34 with radius 9.
            RoundedPath(-offset, 0, size.x + offset, size.y + offset + 1, 6 + offset);
            RoundedPath(0, 0, size.x, size.y, 6);
            // Odd-even filling of the outer and inner paths cuts the button's own area out,
            // leaving only a ring.
            painter.Fill(FillRule.OddEven);
        }

        // Traces a closed rounded rectangle clockwise from the top edge, with each corner turned
        // by ArcTo at the given radius.
        void RoundedPath(float left, float top, float right, float bottom, float radius)
        {
            painter.MoveTo(new Vector2(left + radius, top));
            painter.ArcTo(new Vector2(right, top), new Vector2(right, bottom), radius);
            painter.ArcTo(new Vector2(right, bottom), new Vector2(left, bottom), radius);
            painter.ArcTo(new Vector2(left, bottom), new Vector2(left, top), radius);
            painter.ArcTo(new Vector2(left, top), new Vector2(right, top), radius);
            painter.ClosePath();
        }
    }

    internal static Button MakeFlatButton(
        string caption,
        Action action,
        Color fill,
        Color ink,
        Color edge,
        Color? hover = null,
        Color? pressed = null)
    {
        var button = new Button(action) { text = caption };
        button.enableRichText = false;
        StyleFlatButton(button, fill, ink, edge);
        // If no hover or pressed fill is given, the fill is blended toward Ink by 8% and 16%.
        var hoverFill = hover ?? Shade(fill, 0.08f);
        var pressedFill = pressed ?? Shade(fill, 0.16f);
        button.RegisterCallback<PointerEnterEvent>(_ => button.style.backgroundColor = hoverFill);
        button.RegisterCallback<PointerLeaveEvent>(_ => button.style.backgroundColor = fill);
        button.RegisterCallback<PointerDownEvent>(change =>
        {
            // Only the primary pointer button shows the pressed fill.
            if (change.button == 0)
            {
                button.style.backgroundColor = pressedFill;
            }
        }, TrickleDown.TrickleDown);
        // On release, the hover fill returns if the pointer is still inside the button's world
        // bounds, otherwise the base fill does.
        button.RegisterCallback<PointerUpEvent>(change =>
            button.style.backgroundColor = button.worldBound.Contains(change.position) ? hoverFill : fill, TrickleDown.TrickleDown);
        return button;
    }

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
        // All four border colors are set after Outline, so the given edge color is the one shown.
        UiStyle.Outline(element);
        element.style.borderLeftColor = element.style.borderRightColor =
            element.style.borderBottomColor = element.style.borderTopColor = edge;
        UiStyle.Round(element, 8);
    }

    /// <summary>
    /// Color.Lerp clamps amount to 0..1. For example, 0 returns the color unchanged and 0.08 moves
    /// it 8% toward Ink.
    /// </summary>
    internal static Color Shade(Color color, float amount) => Color.Lerp(color, UiStyle.Ink, amount);
}
