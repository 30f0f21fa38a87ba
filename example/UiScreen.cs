// The example's screen: prints the visible UI as indented text, numbering each element that takes
// input, and clicks or sets those elements as a user would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Example;

public sealed class UiScreen
{
    private readonly List<VisualElement> numbered = new();

    /// <summary>The elements numbered by the last Show, from 1.</summary>
    public IReadOnlyList<VisualElement> Numbered => numbered;

    public string Show()
    {
        numbered.Clear();
        var text = new StringBuilder();
        // The game's own menu page, clicked by caption (menu CAPTION).
        if (MenuManager.instance && MenuManager.instance.CurrentPage is { } page && page)
        {
            text.AppendLine($"[game menu: {page.headerText}]");
            foreach (MenuButton button in page.GetComponentsInChildren<MenuButton>()) text.AppendLine($"  button: {button.buttonText}");
            foreach (MenuElementSaveFile save in page.GetComponentsInChildren<MenuElementSaveFile>())
                text.AppendLine($"  save: {save.saveFileName} ({save.saveFileTeamName}, {save.saveFileLevel})");
            if (page is MenuPageTextInput prompt) text.AppendLine($"  text: \"{prompt.inputText}\"");
        }
        foreach (UIDocument document in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            if (!document.isActiveAndEnabled || document.rootVisualElement is not { } root) continue;
            text.AppendLine($"[{document.gameObject.name}]");
            Print(root, 1, text);
        }
        return text.ToString();
    }

    private void Print(VisualElement element, int depth, StringBuilder text)
    {
        if (!element.visible || element.style.display == DisplayStyle.None) return;
        string line = Describe(element);
        if (line != null)
        {
            text.Append(' ', depth * 2).AppendLine(line);
            depth++;
        }
        // A field is one control: its inner label and input are not listed on their own.
        if (IsInput(element) && element is not ScrollView) return;
        foreach (VisualElement child in element.Children()) Print(child, depth, text);
    }

    private static bool IsInput(VisualElement element) =>
        element is Button or Toggle or SliderInt or Slider or TextField or DropdownField;

    /// <summary>The element's line (null for a plain box), with the place and size of an absolutely placed element.</summary>
    private string Describe(VisualElement element)
    {
        string line = Line(element);
        Background image = element.style.backgroundImage.value;
        if (line == null && (image.texture || image.renderTexture))
            line = $"image, opacity {(element.style.opacity.keyword == StyleKeyword.Undefined ? element.style.opacity.value : 1f).ToString("0.##", CultureInfo.InvariantCulture)}";
        Rect bounds = element.worldBound;
        // A box that fills its parent (a layer over the screen) tells nothing.
        if (element.style.position != Position.Absolute || line == null && (element.parent == null || bounds == element.parent.worldBound)) return line;
        line = (line ?? "box") + $" at {bounds.x:0},{bounds.y:0} size {bounds.width:0}x{bounds.height:0}";
        // Placed text, or a box of text lines (a world label), is printed in its colour.
        TextElement text = element as TextElement ?? (element.childCount > 0 && element.Children().All(child => child is TextElement) ? element.Q<TextElement>() : null);
        return text != null && !string.IsNullOrWhiteSpace(text.text) && text.style.color.keyword == StyleKeyword.Undefined
            ? line + ", colour #" + ColorUtility.ToHtmlStringRGB(text.style.color.value)
            : line;
    }

    private string Line(VisualElement element)
    {
        string Number()
        {
            numbered.Add(element);
            string state = element.enabledInHierarchy ? string.Empty : " (disabled)";
            return $"[{numbered.Count}]{state}";
        }
        // A list's rows are picked by clicking them.
        if (element.parent is { } content && content.GetFirstAncestorOfType<ScrollView>() is { parent: ListView list } scroll && scroll.contentContainer == content)
        {
            string selected = list.selectedIndex == content.IndexOf(element) ? " (selected)" : string.Empty;
            return $"{Number()} row{selected}";
        }
        switch (element)
        {
            case Button button:
                return $"{Number()} button: {Caption(button.text, button.tooltip)}";
            case Toggle toggle:
                return $"{Number()} switch: {Caption(toggle.label ?? toggle.text, toggle.tooltip)} = {(toggle.value ? "on" : "off")}";
            case SliderInt slider:
                return $"{Number()} slider: {Caption(slider.label, slider.tooltip)} = {slider.value} ({slider.lowValue}..{slider.highValue})";
            case Slider slider:
                return $"{Number()} slider: {Caption(slider.label, slider.tooltip)} = {slider.value.ToString("0.##", CultureInfo.InvariantCulture)} ({slider.lowValue}..{slider.highValue})";
            case TextField field:
                return $"{Number()} text: {Caption(field.label, field.textEdition.placeholder ?? field.tooltip)} = \"{field.value}\"";
            case DropdownField dropdown:
                return $"{Number()} choice: {Caption(dropdown.label, dropdown.tooltip)} = {dropdown.value} [{string.Join(" | ", dropdown.choices ?? new List<string>())}]";
            // A handle takes the pointer itself: the window's title bar and resize grip, dragged with drag.
            case { } handle when handle.StandInHandles<PointerDownEvent>():
                return $"{Number()} handle" + (handle is TextElement grip ? ": " + grip.text : string.Empty);
            case TextElement label when !string.IsNullOrWhiteSpace(label.text):
                return label.text.Replace("\n", " / ");
            default:
                return null;
        }
    }

    private static string Caption(string caption, string fallback) =>
        !string.IsNullOrWhiteSpace(caption) ? caption.Replace("\n", " / ") : string.IsNullOrWhiteSpace(fallback) ? "(no caption)" : fallback;

    public VisualElement Element(int number) =>
        number >= 1 && number <= numbered.Count ? numbered[number - 1] : throw new ArgumentException($"No element {number}; run show first.");

    /// <summary>Presses and releases the pointer on the element, as a mouse click does.</summary>
    public static void Click(VisualElement element)
    {
        Vector2 centre = element.worldBound.center;
        using (var down = PointerDownEvent.GetPooled(centre)) { down.target = element; element.SendEvent(down); }
        using (var up = PointerUpEvent.GetPooled(centre)) { up.target = element; element.SendEvent(up); }
    }

    /// <summary>Presses the pointer on the element, moves it by the offset and lets go, as a mouse drag does.</summary>
    public static void Drag(VisualElement element, Vector2 offset)
    {
        Vector2 from = element.worldBound.center;
        using (var down = PointerDownEvent.GetPooled(from)) { down.target = element; element.SendEvent(down); }
        // The element that captured the pointer gets its moves and its release.
        var target = element.panel?.GetCapturingElement(PointerId.mousePointerId) as VisualElement ?? element;
        using (var move = PointerMoveEvent.GetPooled(from + offset)) { move.target = target; target.SendEvent(move); }
        using (var up = PointerUpEvent.GetPooled(from + offset)) { up.target = target; target.SendEvent(up); }
    }

    /// <summary>Sets a switch, slider (then lets go), text field (then Enter) or choice (by its text or its number from 1).</summary>
    public static void Set(VisualElement element, string value)
    {
        switch (element)
        {
            case Toggle toggle:
                toggle.value = value is "on" or "true" or "1";
                break;
            case SliderInt slider:
                // Focus, then let go, as a drag does: sliders that save on release save then.
                slider.Focus();
                slider.value = int.Parse(value, CultureInfo.InvariantCulture);
                slider.Blur();
                break;
            case Slider slider:
                slider.Focus();
                slider.value = float.Parse(value, CultureInfo.InvariantCulture);
                slider.Blur();
                break;
            case TextField field:
                field.Focus();
                field.value = value;
                using (var enter = KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None)) { enter.target = field; field.SendEvent(enter); }
                break;
            case DropdownField dropdown:
                int index = dropdown.choices.IndexOf(value);
                if (index < 0 && int.TryParse(value, out int number)) index = number - 1;
                if (index < 0 || index >= dropdown.choices.Count) throw new ArgumentException($"No choice {value}.");
                dropdown.index = index;
                break;
            default:
                throw new ArgumentException("That element takes no value; use click.");
        }
    }
}
