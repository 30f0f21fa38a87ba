/*
 * Exercises reading, saving and resetting BepInEx config entries, and the listing of loaded
 * plugins. xUnit builds a new instance for each test, so each test writes its config file under
 * its own temporary folder, which Dispose deletes. Files are created with saveOnInit true and read
 * back through a second ConfigFile, which proves the values reached disk.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoomTools.Features.Settings;
using RoomTools.Mods;
using UnityEngine;
using Xunit;

namespace RoomTools.Tests;

public class ConfigTests : IDisposable
{
    private enum Corner { TopLeft, BottomLeft }

    private readonly string folder = Path.Combine(Path.GetTempPath(), "roomtools-tests-" + Guid.NewGuid().ToString("N"));

    private string CfgPath => Path.Combine(folder, "config", "tests.cfg");

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void ModConfigReaderListsAModsEditableEntries()
    {
        var config = new ConfigFile(CfgPath, true);
        config.Bind("General", "Count", 3);
        config.Bind("General", "Corner", Corner.TopLeft);
        config.Bind("Input", "Toggle", new KeyboardShortcut(KeyCode.Insert));

        // Entries are keyed by key name, and the keys are sorted before comparing because
        // dictionary order is not fixed.
        var entries = ModConfigReader.Read(new LoadedMod("tests", "Tests", "1.0", config)).ToDictionary(pair => pair.Key.Key, pair => pair.Value);

        Assert.Equal(new[] { "Corner", "Count", "Toggle" }, entries.Keys.OrderBy(key => key));
        Assert.True(ModConfigReader.IsSupported(entries["Count"]));
        Assert.True(ModConfigReader.IsSupported(entries["Corner"]));
        // KeyboardShortcut entries are listed but not editable; a mod with a null config yields
        // nothing.
        Assert.False(ModConfigReader.IsSupported(entries["Toggle"]));
        Assert.Empty(ModConfigReader.Read(new LoadedMod("other", "Other", "1.0", null)));
    }

    [Fact]
    public void ModConfigReaderSavesOnlyAcceptableValuesToTheFile()
    {
        var config = new ConfigFile(CfgPath, true);
        ConfigEntry<int> count = config.Bind("General", "Count", 3, new ConfigDescription("How many.", new AcceptableValueRange<int>(1, 10)));
        ConfigEntry<string> name = config.Bind("General", "Name", "room");

        // 11 lies outside the 1 to 10 range, so nothing is saved; 7 lies inside it.
        Assert.False(ModConfigReader.TrySave(count, 11));
        Assert.True(ModConfigReader.TrySave(count, 7));
        Assert.True(ModConfigReader.TrySave(name, "lobby two"));

        var reread = new ConfigFile(CfgPath, false);
        Assert.Equal(7, reread.Bind("General", "Count", 3, new ConfigDescription("How many.", new AcceptableValueRange<int>(1, 10))).Value);
        Assert.Equal("lobby two", reread.Bind("General", "Name", "room").Value);
    }

    [Fact]
    public void RestoreDefaultsRevertsAndSavesAllButThePreservedEntries()
    {
        var config = new ConfigFile(CfgPath, true);
        ConfigEntry<string> bans = config.Bind("Moderation", "PermanentBans", string.Empty);
        ConfigEntry<string> language = config.Bind("Interface", "Language", "auto");
        ConfigEntry<int> capacity = config.Bind("Room", "Capacity", 6);
        bans.Value = "steam:1";
        language.Value = "zh";

        // Language goes back to auto and is the one entry counted as restored; PermanentBans keeps
        // its value, and Capacity was already at its default.
        Assert.True(RoomToolsConfigStore.TryRestoreDefaults(config, out int restored));

        Assert.Equal(1, restored);
        Assert.Equal("auto", language.Value);
        Assert.Equal("steam:1", bans.Value);
        var reread = new ConfigFile(CfgPath, false);
        Assert.Equal("auto", reread.Bind("Interface", "Language", "auto").Value);
        Assert.Equal("steam:1", reread.Bind("Moderation", "PermanentBans", string.Empty).Value);
        Assert.Equal(6, capacity.Value);
    }

    [Fact]
    public void RestoreDefaultsPutsTheValuesBackWhenTheFileCannotBeSaved()
    {
        var config = new ConfigFile(CfgPath, true);
        ConfigEntry<int> capacity = config.Bind("Room", "Capacity", 6);
        capacity.Value = 12;
        // A directory at the file's path makes the save fail, so the changed value must be put
        // back and nothing counted.
        File.Delete(CfgPath);
        Directory.CreateDirectory(CfgPath);

        Assert.False(RoomToolsConfigStore.TryRestoreDefaults(config, out int restored));

        Assert.Equal(0, restored);
        Assert.Equal(12, capacity.Value);
    }

    /// <summary>
    /// The two names differ in case, and the listing puts alpha before Beta, so the order ignores
    /// case.
    /// </summary>
    [BepInPlugin("tests.beta", "Beta", "2.0.1")]
    private sealed class BetaPlugin : BaseUnityPlugin { }

    [BepInPlugin("tests.alpha", "alpha", "1.2")]
    private sealed class AlphaPlugin : BaseUnityPlugin { }

    [Fact]
    public void ModCatalogListsTheLoadedPluginsByNameWithTheirConfig()
    {
        // The root variable points at the temp folder and is restored in finally, which also
        // empties PluginInfos again so these plugins do not leak into other tests.
        string previousRoot = Environment.GetEnvironmentVariable(Paths.RootVariable);
        Environment.SetEnvironmentVariable(Paths.RootVariable, folder);
        try
        {
            Chainloader.PluginInfos.Clear();
            var host = new GameObject("BepInEx_Manager");
            BetaPlugin beta = host.AddComponent<BetaPlugin>();
            host.AddComponent<AlphaPlugin>();

            var loaded = ModCatalog.ReadLoaded();

            Assert.Equal(new[] { "alpha", "Beta" }, loaded.Select(mod => mod.Name));
            Assert.Equal("2.0.1", loaded[1].Version);
            // The catalog hands back the plugin's own ConfigFile instance.
            Assert.Same(beta.Config, loaded[1].Config);
            Assert.True(ModCatalog.IsInstalled("tests.alpha"));
            // A blank ID and the ID of a plugin that is not loaded both report not installed.
            Assert.False(ModCatalog.IsInstalled(" "));
            Assert.False(ModCatalog.IsInstalled("tests.gamma"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Paths.RootVariable, previousRoot);
            Chainloader.PluginInfos.Clear();
            StandInPlayer.Reset();
        }
    }
}
