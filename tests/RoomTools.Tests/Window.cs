/*
 * Test helpers that find the plugin's UI Toolkit document by its game object name and work it as a
 * user would: opening with Insert, picking sidebar pages and tabs by caption, clicking, setting
 * values and dragging sliders. Each action that changes the UI advances StandInPlayer by one frame
 * so the change has run before the test checks it. Lookups by caption fail with an xUnit exception
 * naming the missing caption.
 */
using System.Linq;
using HarmonyLib;
using RoomTools.Example;
using RoomTools.UI.Controls;
using RoomTools.UI.Menu;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Tests;

/// <summary>Finds and works the plugin's window as a user does, by captions.</summary>
internal static class Window
{
    internal static VisualElement Root =>
        Object.FindObjectsOfType<UIDocument>().Single(document => document.gameObject.name == "RoomTools UI").rootVisualElement;

    /// <summary>
    /// Reads the plugin's runtime field and its menu field through Harmony's Traverse.
    /// </summary>
    internal static RoomToolsMenu Menu(Host host) => Traverse.Create(host.Plugin).Field("runtime").Field("menu").GetValue<RoomToolsMenu>();

    internal static bool IsOpen(Host host) => Menu(host).IsOpen;

    internal static void Open(Host host)
    {
        // Insert toggles the window, so it is pressed only while the window is closed.
        if (!IsOpen(host)) host.Key("Insert");
    }

    /// <summary>The page shown right of the sidebar.</summary>
    internal static VisualElement Page => Root.Q<SidebarNavigation>().parent.Children().Last().Children().Single();

    internal static void Go(Host host, string page, string tab = null)
    {
        Open(host);
        Click(Button(Root.Q<SidebarNavigation>(), page));
        // The tab is looked up after the page click, because Page then holds the newly chosen
        // page.
        if (tab != null) Click(Button(Page.Q<TabStrip>(), tab));
    }

    /// <summary>
    /// Matching on tooltip as well as text also finds buttons whose caption is only in their
    /// tooltip.
    /// </summary>
    internal static Button Button(VisualElement scope, string caption) =>
        scope.Query<Button>().ToList().FirstOrDefault(button => button.text == caption || button.tooltip == caption)
        ?? throw new Xunit.Sdk.XunitException($"No button {caption}.");

    internal static Button Button(string caption) => Button(Page, caption);

    internal static Toggle Switch(string caption) =>
        Page.Query<Toggle>().ToList().FirstOrDefault(toggle => toggle.label == caption || toggle.text == caption || toggle.tooltip == caption)
        ?? throw new Xunit.Sdk.XunitException($"No switch {caption}.");

    internal static void Click(VisualElement element)
    {
        UiScreen.Click(element);
        StandInPlayer.Frame();
    }

    internal static void Click(string caption) => Click(Button(caption));

    /// <summary>Sets a switch, slider, text field or choice as the example's set does.</summary>
    internal static void Set(VisualElement element, string value)
    {
        UiScreen.Set(element, value);
        StandInPlayer.Frame();
    }

    /// <summary>Drags a slider to a value and lets go, as a mouse does.</summary>
    internal static void Drag(SliderInt slider, int value)
    {
        VisualElement track = slider.Q(null, BaseSlider<int>.dragContainerUssClassName);
        Rect bounds = track.worldBound;
        // Places the press along the drag container in proportion to the value: on a 200-wide
        // track from 0 to 100, value 50 lands 100 right of its left edge, at mid height.
        var at = new Vector2(bounds.x + bounds.width * (value - slider.lowValue) / (slider.highValue - slider.lowValue), bounds.center.y);
        using (var down = PointerDownEvent.GetPooled(at)) { down.target = track; track.SendEvent(down); }
        using (var up = PointerUpEvent.GetPooled(at)) { up.target = track; track.SendEvent(up); }
        StandInPlayer.Frame();
    }

    /// <summary>Neither the element nor a parent is hidden.</summary>
    internal static bool Shown(VisualElement element)
    {
        // Walks up to the root; visible false or display None on the element or any ancestor hides
        // it.
        for (; element != null; element = element.parent)
            if (!element.visible || element.style.display == DisplayStyle.None) return false;
        return true;
    }
}
