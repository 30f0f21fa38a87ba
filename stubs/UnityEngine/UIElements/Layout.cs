// Stand-in for UI Toolkit's layout engine: a plain flexbox over the inline styles. Children sit in a
// row or a column, with fixed, percent or content sizes, flex-basis, grow and shrink, margins,
// padding, borders, align-items/align-self, justify-content and absolute positions. Wrapping is not
// done (a wrapping row lays out as one line) and text is measured from its length and font size,
// not from glyphs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    internal static class LayoutEngine
    {
        internal struct Edges
        {
            internal float Left, Top, Right, Bottom;

            internal float Horizontal => Left + Right;
            internal float Vertical => Top + Bottom;

            public static Edges operator +(Edges a, Edges b) =>
                new Edges { Left = a.Left + b.Left, Top = a.Top + b.Top, Right = a.Right + b.Right, Bottom = a.Bottom + b.Bottom };
        }

        private const float DefaultFontSize = 12f;

        /// <summary>A set length in pixels; null when unset, a keyword, or a percent of an unknown size.</summary>
        internal static float? Fixed(StyleLength length, float parentSize)
        {
            if (length.keyword != StyleKeyword.Undefined) return null;
            if (length.value.unit == LengthUnit.Pixel) return length.value.value;
            return float.IsNaN(parentSize) ? (float?)null : parentSize * length.value.value / 100f;
        }

        private static float Or0(float? value) => value ?? 0f;

        internal static Edges Padding(VisualElement e, float parentWidth)
        {
            IStyle s = e.style;
            return new Edges
            {
                Left = Or0(Fixed(s.paddingLeft, parentWidth)), Top = Or0(Fixed(s.paddingTop, parentWidth)),
                Right = Or0(Fixed(s.paddingRight, parentWidth)), Bottom = Or0(Fixed(s.paddingBottom, parentWidth)),
            };
        }

        internal static Edges Margin(VisualElement e, float parentWidth)
        {
            IStyle s = e.style;
            return new Edges
            {
                Left = Or0(Fixed(s.marginLeft, parentWidth)), Top = Or0(Fixed(s.marginTop, parentWidth)),
                Right = Or0(Fixed(s.marginRight, parentWidth)), Bottom = Or0(Fixed(s.marginBottom, parentWidth)),
            };
        }

        internal static Edges Border(VisualElement e)
        {
            IStyle s = e.style;
            static float Width(StyleFloat f) => f.keyword == StyleKeyword.Undefined ? f.value : 0f;
            return new Edges { Left = Width(s.borderLeftWidth), Top = Width(s.borderTopWidth), Right = Width(s.borderRightWidth), Bottom = Width(s.borderBottomWidth) };
        }

        internal static Vector2 Translation(VisualElement e)
        {
            StyleTranslate t = e.style.translate;
            if (t.keyword != StyleKeyword.Undefined) return Vector2.zero;
            float size(Length l, float own) => l.unit == LengthUnit.Percent ? (float.IsNaN(own) ? 0f : own * l.value / 100f) : l.value;
            return new Vector2(size(t.value.x, e.layoutRect.width), size(t.value.y, e.layoutRect.height));
        }

        private static bool Displayed(VisualElement e) => e.style.display != DisplayStyle.None;

        private static bool Absolute(VisualElement e) => e.fillsParent || e.style.position == Position.Absolute;

        private static bool IsRow(VisualElement e)
        {
            StyleEnum<FlexDirection> d = e.style.flexDirection;
            return d.keyword == StyleKeyword.Undefined && (d.value == FlexDirection.Row || d.value == FlexDirection.RowReverse);
        }

        private static bool IsReverse(VisualElement e)
        {
            StyleEnum<FlexDirection> d = e.style.flexDirection;
            return d.keyword == StyleKeyword.Undefined && (d.value == FlexDirection.RowReverse || d.value == FlexDirection.ColumnReverse);
        }

        internal static float FontSize(VisualElement e)
        {
            for (; e != null; e = e.hierarchy.parent)
                if (e.style.fontSize.keyword == StyleKeyword.Undefined && e.style.fontSize.value.unit == LengthUnit.Pixel)
                    return e.style.fontSize.value.value;
            return DefaultFontSize;
        }

        private static bool Wraps(VisualElement e)
        {
            for (; e != null; e = e.hierarchy.parent)
                if (e.style.whiteSpace.keyword == StyleKeyword.Undefined) return e.style.whiteSpace.value == WhiteSpace.Normal;
            return true;
        }

        /// <summary>Text size: half an em for most characters, a full em for wide (CJK) ones; 1.25 em a line.</summary>
        internal static Vector2 MeasureText(string text, float fontSize, float maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            string[] lines = text.Split('\n');
            float widest = 0f;
            int count = 0;
            foreach (string line in lines)
            {
                float width = line.Sum(c => c >= '\u2E80' ? fontSize : fontSize * 0.55f);
                int wrapped = maxWidth > 0f && width > maxWidth ? (int)Math.Ceiling(width / maxWidth) : 1;
                widest = Math.Max(widest, wrapped > 1 ? maxWidth : width);
                count += wrapped;
            }
            return new Vector2((float)Math.Ceiling(widest), (float)Math.Ceiling(count * fontSize * 1.25f));
        }

        private static float Clamp(float value, float? min, float? max)
        {
            if (max.HasValue) value = Math.Min(value, max.Value);
            if (min.HasValue) value = Math.Max(value, min.Value);
            return Math.Max(0f, value);
        }

        private static float ClampWidth(VisualElement e, float value, float parentWidth) =>
            Clamp(value, Fixed(e.style.minWidth, parentWidth), Fixed(e.style.maxWidth, parentWidth));

        /// <summary>
        /// max-height is not applied here, so a height is only raised to min-height. Yoga also caps
        /// heights at max-height, as this stub does for widths.
        /// </summary>
        private static float ClampHeight(VisualElement e, float value, float parentHeight) =>
            Clamp(value, Fixed(e.style.minHeight, parentHeight), null);

        /// <summary>The border-box size an element asks for; NaN marks an unknown available size.</summary>
        internal static Vector2 Measure(VisualElement e, float availableWidth, float availableHeight)
        {
            var key = (pass, availableWidth, availableHeight);
            if (e.measured.Key.Equals(key)) return e.measured.Size;
            Vector2 size = MeasureNow(e, availableWidth, availableHeight);
            e.measured = (key, size);
            return size;
        }

        /// <summary>Counts layout passes, so a size measured earlier in the same pass is reused.</summary>
        private static int pass;

        internal static void BeginPass() => pass++;

        private static Vector2 MeasureNow(VisualElement e, float availableWidth, float availableHeight)
        {
            float? width = Fixed(e.style.width, availableWidth), height = Fixed(e.style.height, availableHeight);
            if (!width.HasValue || !height.HasValue)
            {
                Edges chrome = Padding(e, availableWidth) + Border(e);
                float innerWidth = width.HasValue ? width.Value - chrome.Horizontal : availableWidth - chrome.Horizontal;
                Vector2 content = ContentSize(e, innerWidth);
                width ??= content.x + chrome.Horizontal;
                height ??= content.y + chrome.Vertical;
            }
            return new Vector2(ClampWidth(e, width.Value, availableWidth), ClampHeight(e, height.Value, availableHeight));
        }

        private static Vector2 ContentSize(VisualElement e, float innerWidth)
        {
            Vector2 own = Vector2.zero;
            if (e is TextElement text) own = MeasureText(text.text, FontSize(e), Wraps(e) ? innerWidth : float.NaN);
            else if (e is Image image && image.image) own = new Vector2(image.image.width, image.image.height);
            bool row = IsRow(e);
            float main = 0f, cross = 0f;
            foreach (VisualElement child in e.children)
            {
                if (!Displayed(child) || Absolute(child)) continue;
                Edges margin = Margin(child, innerWidth);
                Vector2 size = Measure(child, row ? float.NaN : innerWidth - margin.Horizontal, float.NaN);
                if (row) { main += size.x + margin.Horizontal; cross = Math.Max(cross, size.y + margin.Vertical); }
                else { main += size.y + margin.Vertical; cross = Math.Max(cross, size.x + margin.Horizontal); }
            }
            Vector2 children = row ? new Vector2(main, cross) : new Vector2(cross, main);
            return Vector2.Max(own, children);
        }

        /// <summary>Gives an element its rect (relative to its parent) and lays its children out inside it.</summary>
        internal static void Place(VisualElement e, Rect rect, List<(VisualElement, Rect)> moved)
        {
            if (e.layoutRect != rect)
            {
                moved.Add((e, e.layoutRect));
                e.layoutRect = rect;
            }
            if (!Displayed(e))
            {
                foreach (VisualElement child in e.children) Place(child, new Rect(0f, 0f, 0f, 0f), moved);
                return;
            }
            float parentWidth = e.hierarchy.parent?.layoutRect.width ?? rect.width;
            Edges border = Border(e), inset = Padding(e, parentWidth) + border;
            var inner = new Rect(inset.Left, inset.Top, Math.Max(0f, rect.width - inset.Horizontal), Math.Max(0f, rect.height - inset.Vertical));
            if (e.scrollView != null) { PlaceScrollContent(e, inner, moved); return; }
            ArrangeFlow(e, inner, e.children.Where(c => Displayed(c) && !Absolute(c)).ToList(), moved);
            var box = new Rect(border.Left, border.Top, Math.Max(0f, rect.width - border.Horizontal), Math.Max(0f, rect.height - border.Vertical));
            foreach (VisualElement child in e.children)
            {
                if (!Displayed(child)) Place(child, new Rect(0f, 0f, 0f, 0f), moved);
                else if (Absolute(child)) PlaceAbsolute(child, box, inner, moved);
            }
        }

        /// <summary>A scroll view's content fills its viewport and grows past it along the scrolled axes, offset by scrollOffset.</summary>
        private static void PlaceScrollContent(VisualElement viewport, Rect inner, List<(VisualElement, Rect)> moved)
        {
            ScrollView scroll = viewport.scrollView;
            VisualElement content = scroll.contentContainer;
            Vector2 wanted = Measure(content, scroll.mode == ScrollViewMode.Vertical ? inner.width : float.NaN,
                scroll.mode == ScrollViewMode.Horizontal ? inner.height : float.NaN);
            float width = scroll.mode == ScrollViewMode.Vertical ? inner.width : Math.Max(inner.width, wanted.x);
            float height = scroll.mode == ScrollViewMode.Horizontal ? inner.height : Math.Max(inner.height, wanted.y);
            scroll.ClampOffset(new Vector2(width - inner.width, height - inner.height));
            Place(content, new Rect(inner.x - scroll.scrollOffset.x, inner.y - scroll.scrollOffset.y, width, height), moved);
        }

        private static void PlaceAbsolute(VisualElement child, Rect box, Rect inner, List<(VisualElement, Rect)> moved)
        {
            if (child.fillsParent) { Place(child, box, moved); return; }
            IStyle s = child.style;
            Edges margin = Margin(child, box.width);
            float? left = Fixed(s.left, box.width), right = Fixed(s.right, box.width), top = Fixed(s.top, box.height), bottom = Fixed(s.bottom, box.height);
            float? width = Fixed(s.width, box.width), height = Fixed(s.height, box.height);
            if (!width.HasValue && left.HasValue && right.HasValue) width = box.width - left.Value - right.Value - margin.Horizontal;
            if (!height.HasValue && top.HasValue && bottom.HasValue) height = box.height - top.Value - bottom.Value - margin.Vertical;
            if (!width.HasValue || !height.HasValue)
            {
                Vector2 measured = Measure(child, width ?? box.width - margin.Horizontal, height ?? float.NaN);
                width ??= measured.x;
                height ??= measured.y;
            }
            float w = ClampWidth(child, width.Value, box.width), h = ClampHeight(child, height.Value, box.height);
            float x = left.HasValue ? box.x + left.Value + margin.Left : right.HasValue ? box.xMax - right.Value - w - margin.Right : inner.x + margin.Left;
            float y = top.HasValue ? box.y + top.Value + margin.Top : bottom.HasValue ? box.yMax - bottom.Value - h - margin.Bottom : inner.y + margin.Top;
            Place(child, new Rect(x, y, w, h), moved);
        }

        private static void ArrangeFlow(VisualElement parent, Rect inner, List<VisualElement> flow, List<(VisualElement, Rect)> moved)
        {
            if (flow.Count == 0) return;
            bool row = IsRow(parent), reverse = IsReverse(parent);
            float mainSpace = row ? inner.width : inner.height, crossSpace = row ? inner.height : inner.width;
            int n = flow.Count;
            var margins = new Edges[n];
            var sizes = new float[n];
            var grows = new float[n];
            var shrinks = new float[n];
            for (int i = 0; i < n; i++)
            {
                VisualElement child = flow[i];
                IStyle s = child.style;
                Edges m = margins[i] = Margin(child, inner.width);
                float? basis = Fixed(s.flexBasis, mainSpace) ?? Fixed(row ? s.width : s.height, mainSpace);
                if (!basis.HasValue)
                {
                    Vector2 measured = Measure(child, row ? float.NaN : crossSpace - m.Horizontal, float.NaN);
                    basis = row ? measured.x : measured.y;
                }
                sizes[i] = basis.Value;
                grows[i] = s.flexGrow.keyword == StyleKeyword.Undefined ? s.flexGrow.value : 0f;
                shrinks[i] = s.flexShrink.keyword == StyleKeyword.Undefined ? s.flexShrink.value : 1f;
            }
            float used = 0f;
            for (int i = 0; i < n; i++) used += sizes[i] + (row ? margins[i].Horizontal : margins[i].Vertical);
            float free = mainSpace - used;
            float totalGrow = grows.Sum(), totalShrink = 0f;
            for (int i = 0; i < n; i++) totalShrink += shrinks[i] * sizes[i];
            for (int i = 0; i < n; i++)
            {
                if (free > 0f && totalGrow > 0f) sizes[i] += free * grows[i] / totalGrow;
                else if (free < 0f && totalShrink > 0f) sizes[i] += free * shrinks[i] * sizes[i] / totalShrink;
                // Space that one child loses or gains when min/max clamps it is not handed on to
                // its siblings. Yoga's flex algorithm freezes the clamped item and shares the
                // difference among the others, so rows with clamped children can end up shorter or
                // overfull here.
                sizes[i] = row ? ClampWidth(flow[i], sizes[i], inner.width) : ClampHeight(flow[i], sizes[i], inner.height);
            }
            used = 0f;
            for (int i = 0; i < n; i++) used += sizes[i] + (row ? margins[i].Horizontal : margins[i].Vertical);
            float leftover = Math.Max(0f, mainSpace - used), position = 0f, gap = 0f;
            StyleEnum<Justify> justify = parent.style.justifyContent;
            switch (justify.keyword == StyleKeyword.Undefined ? justify.value : Justify.FlexStart)
            {
                case Justify.Center: position = leftover / 2f; break;
                case Justify.FlexEnd: position = leftover; break;
                case Justify.SpaceBetween: gap = n > 1 ? leftover / (n - 1) : 0f; break;
                case Justify.SpaceAround: gap = leftover / n; position = gap / 2f; break;
                case Justify.SpaceEvenly: gap = leftover / (n + 1); position = gap; break;
            }
            StyleEnum<Align> alignItems = parent.style.alignItems;
            Align parentAlign = alignItems.keyword == StyleKeyword.Undefined && alignItems.value != Align.Auto ? alignItems.value : Align.Stretch;
            for (int i = 0; i < n; i++)
            {
                VisualElement child = flow[i];
                IStyle s = child.style;
                Edges m = margins[i];
                float mainBefore = row ? m.Left : m.Top, mainAfter = row ? m.Right : m.Bottom;
                float crossBefore = row ? m.Top : m.Left, crossMargins = row ? m.Vertical : m.Horizontal;
                Align align = s.alignSelf.keyword == StyleKeyword.Undefined && s.alignSelf.value != Align.Auto ? s.alignSelf.value : parentAlign;
                float? crossFixed = Fixed(row ? s.height : s.width, crossSpace);
                float cross;
                if (crossFixed.HasValue) cross = crossFixed.Value;
                else if (align == Align.Stretch) cross = crossSpace - crossMargins;
                else if (row)
                {
                    // Measured again at its final width only when that is narrower, where text may wrap.
                    Vector2 natural = Measure(child, float.NaN, float.NaN);
                    cross = sizes[i] < natural.x - 0.5f ? Measure(child, sizes[i], float.NaN).y : natural.y;
                }
                else cross = Measure(child, crossSpace - m.Horizontal, float.NaN).x;
                cross = row ? ClampHeight(child, cross, inner.height) : ClampWidth(child, cross, inner.width);
                float crossPosition = align switch
                {
                    Align.Center => crossBefore + (crossSpace - crossMargins - cross) / 2f,
                    Align.FlexEnd => crossSpace - cross - (crossMargins - crossBefore),
                    _ => crossBefore,
                };
                float start = position + mainBefore;
                if (reverse) start = mainSpace - start - sizes[i];
                position += mainBefore + sizes[i] + mainAfter + gap;
                // The left, top, right and bottom styles are read only for absolute children. Yoga
                // also shifts a relatively positioned flow child by them, but this rect ignores
                // them.
                Rect rect = row
                    ? new Rect(inner.x + start, inner.y + crossPosition, sizes[i], cross)
                    : new Rect(inner.x + crossPosition, inner.y + start, cross, sizes[i]);
                Place(child, rect, moved);
            }
        }
    }
}
