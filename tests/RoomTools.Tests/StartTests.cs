/*
 * Starts the plugin through Host and checks that startup installs every expected Harmony patch
 * group and disposal removes them all, and that Insert opens a window whose every sidebar page and
 * tab shows a control before Escape closes it.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using RoomTools.Example;
using RoomTools.UI.Controls;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

public class StartTests
{
    /// <summary>
    /// Expected owner names with the shared prefix stripped; the first test sorts this list and
    /// compares it with PatchOwners, so a patch group added to or dropped from the plugin must be
    /// changed here too.
    /// </summary>
    private static readonly string[] Groups =
    {
        "teamupgrades", "inventory", "enemy-spawn", "enemy-protection", "enemy-freeze", "enemy-respawn", "abilities",
        "bans", "mute", "microphone", "thirdperson", "outofbody", "extraction", "departure", "shop-stock", "shop-draw",
        "item-protection", "orbs", "battery", "charging-station", "vehicles", "vehicle-cargo", "saveprotection",
        "publicroomsaves", "wipe-restart", "menu-input", "player-list", "latejoining", "latejoinlevel",
    };

    /// <summary>
    /// Collects the distinct owners over all patched methods, keeps those with the plugin's prefix
    /// and returns the rest of each name sorted, so an empty array means none of the plugin's
    /// patches remain.
    /// </summary>
    private static string[] PatchOwners() => Harmony.GetAllPatchedMethods()
        .SelectMany(method => Harmony.GetPatchInfo(method).Owners).Distinct()
        .Where(owner => owner.StartsWith("alnoren.roomtools.")).Select(owner => owner.Substring("alnoren.roomtools.".Length))
        .OrderBy(owner => owner).ToArray();

    [Fact]
    public void EveryPatchGroupInstallsAtStartAndOnDestroyUndoesThem()
    {
        using (Host host = Host.Start())
        {
            // Fatal, Error and Warning have the lowest LogLevel values, so this fails on any
            // warning or error written during startup.
            Assert.DoesNotContain(host.Log, entry => entry.Level <= LogLevel.Warning);
            Assert.Equal(Groups.OrderBy(group => group), PatchOwners());
        }
        // Runs after the using block, once disposing the host has undone its patches.
        Assert.Empty(PatchOwners());
    }

    [Fact]
    public void InsertOpensTheWindowEveryPageAndTabShowsItsControlsAndEscapeClosesIt()
    {
        using Host host = Host.Start();
        Assert.False(Window.IsOpen(host));
        host.Key("Insert");
        Assert.True(Window.IsOpen(host));

        Button[] pages = Window.Root.Q<SidebarNavigation>().Query<Button>().ToList().ToArray();
        Assert.Equal(9, pages.Length);
        foreach (Button page in pages)
        {
            Window.Click(page);
            TabStrip tabs = Window.Page.Q<TabStrip>();
            // A page without a tab strip is walked once with a null tab, so its own content is
            // still checked.
            foreach (Button tab in tabs?.Query<Button>().ToList() ?? new() { null })
            {
                if (tab != null) Window.Click(tab);
                VisualElement[] controls = Window.Page.Query<VisualElement>().ToList()
                    .Where(element => element is Button or Toggle or BaseField<int> or BaseField<float> or BaseField<string>
                                      && element.GetFirstAncestorOfType<TabStrip>() == null && element.visible).ToArray();
                Assert.True(controls.Length > 0, $"{page.text} / {tab?.text} shows no controls");
            }
        }

        host.Key("Escape");
        Assert.False(Window.IsOpen(host));
    }
}
