/*
 * Implements a color field for UI Toolkit: a row holding a caption and a trigger button with a
 * swatch, which opens a popup palette inside an overlay placed in the caller's host element. The
 * palette edits the color as hue, saturation and brightness through a square field, a hue strip,
 * preset buttons, a hex box and a reset button. Dragging only previews through Refresh. Releasing
 * the pointer, picking a preset, entering valid hex or pressing reset commits through CommitColor,
 * which stores the color and raises the callback. Closing or losing pointer capture rebuilds the
 * working values from the last committed color.
 */
using RoomTools.Localization;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Controls.Fields;

internal sealed class ColorPicker : VisualElement
{
    /// <summary>
    /// Each preset becomes a button whose click commits that color directly.
    /// </summary>
    private static readonly Color32[] Presets =
    {
        new Color32(255, 77, 77, 255), new Color32(255, 150, 92, 255), new Color32(255, 209, 107, 255),
        new Color32(143, 233, 173, 255), new Color32(121, 228, 230, 255), new Color32(144, 201, 255, 255),
        new Color32(213, 174, 255, 255), new Color32(255, 157, 210, 255), new Color32(255, 255, 255, 255)
    };
    private readonly VisualElement overlay, swatch, field, colorMarker, hueMarker;
    private readonly TextField hex;
    private readonly System.Action<Color> changed;
    /// <summary>
    /// Last committed color; the three floats below are the working values in 0..1 and can differ
    /// from it while a drag is in progress.
    /// </summary>
    private Color selectedColor;
    private float hue, saturation, brightness;
    /// <summary>
    /// The overlay goes into host rather than into this element so the palette can float above the
    /// host's content; defaultColor is what reset commits, and changed is optional and raised only
    /// on commit.
    /// </summary>
    internal ColorPicker(UiText text, VisualElement host, string caption, Color initialColor, Color defaultColor, System.Action<Color> changed = null)
    {
        this.changed = changed; selectedColor = initialColor;
        VisualElement row = UiStyle.MakeActionRow(); Add(row); Label label = UiStyle.MakeLabel(caption, 12, UiStyle.Ink); label.style.marginRight = 10; row.Add(label);
        Button trigger = new Button { tooltip = text["labelsOpenPalette"] }; trigger.style.height = 28; trigger.style.width = 48; trigger.style.flexDirection = FlexDirection.Row; trigger.style.alignItems = Align.Center; trigger.style.justifyContent = Justify.SpaceBetween;
        trigger.style.marginLeft = 0; trigger.style.paddingLeft = trigger.style.paddingRight = 8; trigger.style.backgroundColor = UiStyle.WindowBackground; UiStyle.Round(trigger, 6); UiStyle.Outline(trigger); row.Add(trigger);
        swatch = new VisualElement { pickingMode = PickingMode.Ignore }; swatch.style.width = swatch.style.height = 14; UiStyle.Round(swatch, 3); UiStyle.Outline(swatch); trigger.Add(swatch);
        trigger.Add(UiStyle.MakeLabel("▾", 12, UiStyle.Muted));

        // Hidden until the trigger is clicked; it fills the host so clicks outside the palette
        // land on it.
        overlay = new VisualElement(); overlay.StretchToParentSize(); overlay.style.display = DisplayStyle.None; host.Add(overlay);
        ScrollView palette = ListControls.MakeScrollView(false);
        // Absolute position lets PositionPalette place the palette with left and top.
        palette.style.position = Position.Absolute; palette.style.flexGrow = 0; palette.style.overflow = Overflow.Hidden;
        palette.style.backgroundColor = UiStyle.Surface; palette.contentContainer.style.paddingTop = 5;
        palette.contentContainer.style.paddingBottom = 10; palette.contentContainer.style.paddingLeft = palette.contentContainer.style.paddingRight = 10;
        UiStyle.Round(palette, 8); UiStyle.Outline(palette); overlay.Add(palette);
        VisualElement header = UiStyle.MakeActionRow(); header.style.justifyContent = Justify.SpaceBetween; header.style.marginBottom = 6;
        header.Add(UiStyle.MakeLabel(caption, 12, UiStyle.Ink)); Button closeButton = Buttons.MakeButton("×", Close, Buttons.ButtonTone.Standard); closeButton.tooltip = text["close"];
        closeButton.style.width = closeButton.style.height = closeButton.style.minWidth = 24; closeButton.style.paddingLeft = closeButton.style.paddingRight = 0;
        header.Add(closeButton);
        palette.Add(header);
        VisualElement spectrum;
        trigger.clicked += () =>
        {
            // The palette stays hidden until PositionPalette has run, because its final position
            // depends on layout computed after the overlay is shown; Execute defers that call to a
            // scheduler tick.
            palette.style.visibility = Visibility.Hidden;
            overlay.style.display = DisplayStyle.Flex;
            overlay.schedule.Execute(PositionPalette);
        };
        // Only clicks whose target is the overlay itself close it; clicks on palette children have
        // other targets and are ignored here.
        overlay.RegisterCallback<ClickEvent>(evt => { if (evt.target == overlay) Close(); });
        overlay.RegisterCallback<GeometryChangedEvent>(_ => PositionPalette());
        trigger.RegisterCallback<GeometryChangedEvent>(_ => PositionPalette());
        // Removing the control from its panel closes the popup, hiding the overlay and discarding
        // any uncommitted preview.
        RegisterCallback<DetachFromPanelEvent>(_ => Close());

        field = new VisualElement { tooltip = text["colorPickerSaturation"] }; field.style.height = 98; UiStyle.Round(field, 5); field.style.overflow = Overflow.Hidden;
        field.generateVisualContent += context =>
        {
            Rect rect = field.contentRect;
            // The field's background is the pure hue (set in Refresh); this layer fades from white
            // on the left to transparent on the right, giving saturation across x.
            DrawGradient(context, rect, Color.white, new Color(1, 1, 1, 0), Color.white, new Color(1, 1, 1, 0));
            // Second layer fades from transparent at the top to black at the bottom, giving
            // brightness down y.
            DrawGradient(context, rect, Color.clear, Color.clear, Color.black, Color.black);
        };
        colorMarker = MakeMarker(11, 11); field.Add(colorMarker);
        // y is inverted so the top is brightest: a press 25% across and 10% down gives saturation
        // 0.25 and brightness 0.9.
        BindDrag(field, position => { saturation = position.x; brightness = 1 - position.y; Refresh(); }, CommitColor, RestoreColor);
        palette.Add(field);

        spectrum = new VisualElement { tooltip = text["colorPickerHue"] };
        spectrum.style.height = 13; spectrum.style.marginTop = spectrum.style.marginBottom = 8; spectrum.style.overflow = Overflow.Hidden; UiStyle.Round(spectrum, 5);
        spectrum.generateVisualContent += context =>
        {
            Rect rect = spectrum.contentRect; float segment = rect.width / 6;
            for (int i = 0; i < 6; i++)
            {
                // The modulo makes the sixth segment end at hue 0, so the strip wraps back to its
                // starting color.
                Color left = Color.HSVToRGB(i / 6f, 1, 1), right = Color.HSVToRGB((i + 1) % 6 / 6f, 1, 1);
                DrawGradient(context, new Rect(rect.x + i * segment, rect.y, segment, rect.height), left, right, left, right);
            }
        };
        // Top at 50% plus the marker's half-size translate centers it vertically in the strip.
        hueMarker = MakeMarker(8, 13); hueMarker.style.top = Length.Percent(50); spectrum.Add(hueMarker);
        BindDrag(spectrum, position => { hue = position.x; Refresh(); }, CommitColor, RestoreColor);
        palette.Add(spectrum);

        VisualElement controlRow = UiStyle.MakeActionRow(); controlRow.style.flexDirection = FlexDirection.Column; controlRow.style.alignItems = Align.Stretch; palette.Add(controlRow);
        VisualElement presetRow = UiStyle.MakeActionRow(); controlRow.Add(presetRow);
        foreach (Color32 preset in Presets)
        {
            Button option = new Button(() => { SelectColor(preset); });
            option.tooltip = "#" + ColorUtility.ToHtmlStringRGB(preset); option.style.width = option.style.height = 20;
            option.style.marginLeft = option.style.marginTop = option.style.marginBottom = 0; option.style.marginRight = 5;
            option.style.paddingLeft = option.style.paddingRight = 0; option.style.backgroundColor = (Color)preset; UiStyle.Round(option, 4); UiStyle.Outline(option);
            presetRow.Add(option);
        }
        VisualElement inputRow = UiStyle.MakeActionRow(); inputRow.style.marginTop = 8; controlRow.Add(inputRow);
        hex = TextFields.MakeTextField(82, TextAnchor.MiddleCenter); hex.isDelayed = true; hex.tooltip = text["labelsColorHint"];
        // The leading '#' is stripped and re-added, so "ff8800" and "#ff8800" are both accepted;
        // only six hex digits pass the length check, and any rejected entry is overwritten with
        // the current color by Refresh.
        hex.RegisterValueChangedCallback(change => { string value = "#" + change.newValue.Trim().TrimStart('#'); if (value.Length == 7 && ColorUtility.TryParseHtmlString(value, out Color color)) SelectColor(color); else Refresh(); });
        inputRow.Add(hex);
        Button reset = new Button(() => SelectColor(defaultColor));
        reset.text = text["labelsColorReset"]; reset.tooltip = text["labelsColorResetHint"];
        reset.style.height = 32; reset.style.marginLeft = 6; reset.style.marginTop = reset.style.marginBottom = 0; reset.style.paddingLeft = reset.style.paddingRight = 10;
        reset.style.paddingTop = reset.style.paddingBottom = 0; reset.style.minWidth = 50; reset.style.backgroundColor = UiStyle.Surface;
        reset.style.fontSize = 12; reset.style.unityTextAlign = TextAnchor.MiddleCenter; reset.style.unityFontStyleAndWeight = FontStyle.Normal;
        UiStyle.Round(reset, 6); UiStyle.Outline(reset);
        inputRow.Add(reset);

        // Initializes the working values, hex box, swatch and markers from initialColor.
        RestoreColor();

        void PositionPalette()
        {
            Rect overlayRect = overlay.layout;
            // Skips work while closed or when the overlay is no larger than twice the margin,
            // where the size below would be zero or negative.
            if (overlay.style.display.value == DisplayStyle.None || overlayRect.width <= 12 || overlayRect.height <= 12) return;
            // The palette is at most 292 by 240 and shrinks to fit inside the margins.
            const float margin = 6; float width = Mathf.Min(292, overlayRect.width - margin * 2); float height = Mathf.Min(240, overlayRect.height - margin * 2);
            Vector2 triggerMin = overlay.WorldToLocal(trigger.worldBound.min), triggerMax = overlay.WorldToLocal(trigger.worldBound.max);
            float below = triggerMax.y + margin, above = triggerMin.y - margin - height;
            // Prefers below the trigger; it goes above only when below overflows and above still
            // clears the top margin. Example: overlay height 500, trigger from y 372 to 400 gives
            // below 406 (406+240 > 494) and above 126, so above is used.
            float top = below + height <= overlayRect.height - margin || above < margin ? below : above;
            palette.style.width = width; palette.style.height = height;
            // Aligns with the trigger's left edge, clamped so the palette stays inside the
            // overlay.
            palette.style.left = Mathf.Clamp(triggerMin.x, margin, overlayRect.width - margin - width);
            palette.style.top = Mathf.Clamp(top, margin, overlayRect.height - margin - height);
            palette.style.visibility = Visibility.Visible;
        }
    }
    /// <summary>
    /// The early return keeps repeated calls from restoring again; restoring drops an uncommitted
    /// preview.
    /// </summary>
    internal void Close() { if (overlay.style.display.value == DisplayStyle.None) return; overlay.style.display = DisplayStyle.None; RestoreColor(); }
    /// <summary>
    /// The committed color is rebuilt from HSV by Refresh, so any alpha in the input is not carried
    /// over.
    /// </summary>
    private void SelectColor(Color color) { Color.RGBToHSV(color, out hue, out saturation, out brightness); CommitColor(); }
    private void CommitColor()
    {
        selectedColor = Refresh();
        changed?.Invoke(selectedColor);
    }
    private void RestoreColor()
    {
        Color.RGBToHSV(selectedColor, out hue, out saturation, out brightness);
        Refresh();
    }
    /// <summary>
    /// Derives the color from the working HSV values and pushes it to every view;
    /// SetValueWithoutNotify keeps the hex callback from firing and re-entering SelectColor.
    /// </summary>
    private Color Refresh()
    {
        Color color = Color.HSVToRGB(hue, saturation, brightness);
        // The field gets full-saturation, full-brightness hue so the two gradient layers produce
        // the whole square.
        hex.SetValueWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(color)); swatch.style.backgroundColor = color; field.style.backgroundColor = Color.HSVToRGB(hue, 1, 1);
        colorMarker.style.left = Length.Percent(saturation * 100); colorMarker.style.top = Length.Percent((1 - brightness) * 100); hueMarker.style.left = Length.Percent(hue * 100);
        return color;
    }
    private static VisualElement MakeMarker(int width, int height)
    {
        VisualElement marker = new VisualElement { pickingMode = PickingMode.Ignore }; marker.style.position = Position.Absolute; marker.style.width = width; marker.style.height = height;
        // Translating by half the size centers the marker on its left/top point; picking is
        // ignored so presses reach the surface beneath.
        marker.style.translate = new Translate(-width / 2f, -height / 2f); UiStyle.Round(marker, width / 2); UiStyle.Outline(marker);
        marker.style.borderLeftColor = marker.style.borderRightColor = marker.style.borderBottomColor = marker.style.borderTopColor = UiStyle.Surface;
        marker.style.backgroundColor = new Color(0, 0, 0, .25f);
        return marker;
    }
    /// <summary>
    /// preview receives the pointer position normalized to 0..1 on both axes within the surface's
    /// content rect, y growing downward.
    /// </summary>
    private static void BindDrag(VisualElement surface, System.Action<Vector2> preview, System.Action commit, System.Action restore)
    {
        surface.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != (int)MouseButton.LeftMouse) return;
            // Removes focus from whatever element in the panel is focused before the drag starts.
            surface.focusController?.focusedElement?.Blur();
            // Capture keeps move and up events arriving even when the pointer leaves the surface.
            PointerCaptureHelper.CapturePointer(surface, evt.pointerId);
            Update(evt.position);
            evt.StopPropagation();
        });
        surface.RegisterCallback<PointerMoveEvent>(evt => { if (PointerCaptureHelper.HasPointerCapture(surface, evt.pointerId)) Update(evt.position); });
        // Commit runs before release on purpose: releasing raises PointerCaptureOutEvent, whose
        // restore then rebuilds from the just-committed color instead of reverting the drag.
        surface.RegisterCallback<PointerUpEvent>(evt => { if (PointerCaptureHelper.HasPointerCapture(surface, evt.pointerId)) { Update(evt.position); commit(); PointerCaptureHelper.ReleasePointer(surface, evt.pointerId); } });
        // Cancel releases without committing, so the capture-out restore reverts to the last
        // committed color.
        surface.RegisterCallback<PointerCancelEvent>(evt => { if (PointerCaptureHelper.HasPointerCapture(surface, evt.pointerId)) PointerCaptureHelper.ReleasePointer(surface, evt.pointerId); });
        surface.RegisterCallback<PointerCaptureOutEvent>(_ => restore());
        void Update(Vector2 position)
        {
            Rect rect = surface.contentRect;
            // Guards the divisions below against a surface with no size yet.
            if (rect.width <= 0 || rect.height <= 0) return;
            // Converts the world position to a point relative to the content rect's origin.
            Vector2 local = surface.WorldToLocal(position) - rect.position;
            preview(new Vector2(Mathf.Clamp01(local.x / rect.width), Mathf.Clamp01(local.y / rect.height)));
        }
    }
    /// <summary>
    /// Builds one quad from four tinted vertices; the renderer interpolates the tints across it,
    /// giving a bilinear gradient.
    /// </summary>
    private static void DrawGradient(MeshGenerationContext context, Rect rect, Color32 upperLeft, Color32 upperRight, Color32 lowerLeft, Color32 lowerRight)
    {
        if (rect.width <= 0 || rect.height <= 0) return;
        MeshWriteData mesh = context.Allocate(4, 6, null);
        // Vertices go upper-left, upper-right, lower-right, lower-left, so indices 0-1-2 and 2-3-0
        // form the two triangles covering the rect.
        mesh.SetNextVertex(new Vertex { position = new Vector3(rect.xMin, rect.yMin, Vertex.nearZ), tint = upperLeft });
        mesh.SetNextVertex(new Vertex { position = new Vector3(rect.xMax, rect.yMin, Vertex.nearZ), tint = upperRight });
        mesh.SetNextVertex(new Vertex { position = new Vector3(rect.xMax, rect.yMax, Vertex.nearZ), tint = lowerRight });
        mesh.SetNextVertex(new Vertex { position = new Vector3(rect.xMin, rect.yMax, Vertex.nearZ), tint = lowerLeft });
        mesh.SetNextIndex(0); mesh.SetNextIndex(1); mesh.SetNextIndex(2); mesh.SetNextIndex(2); mesh.SetNextIndex(3); mesh.SetNextIndex(0);
    }
}
