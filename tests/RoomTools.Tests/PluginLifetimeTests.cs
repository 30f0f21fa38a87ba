/*
 * Tests PluginLifetime, which installs named groups of Harmony patches, each with a release
 * action, and undoes them on Dispose. Target.Value is the patch target and is marked NoInlining so
 * that the postfixes take effect. The two patch classes add 10 and 100 to its result, so the sum
 * shows which groups are still applied. The first test checks that Dispose runs group releases and
 * plain Add actions in reverse order and removes the patches. The second checks that a group whose
 * installer throws is released and unpatched at once with one warning, and that later groups still
 * install.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using RoomTools.Plugin;
using Xunit;

namespace RoomTools.Tests;

public class PluginLifetimeTests
{
    public static class Target
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Value() => 1;
    }

    [HarmonyPatch(typeof(Target), nameof(Target.Value))]
    private static class AddTen
    {
        private static void Postfix(ref int __result) => __result += 10;
    }

    [HarmonyPatch(typeof(Target), nameof(Target.Value))]
    private static class AddHundred
    {
        private static void Postfix(ref int __result) => __result += 100;
    }

    [Fact]
    public void DisposeReleasesGroupsAndActionsLastInFirstOutAndRemovesTheirPatches()
    {
        var order = new List<string>();
        var lifetime = new PluginLifetime("tests.lifetime", new ManualLogSource("test"));
        Assert.True(lifetime.Install("ten", harmony => harmony.PatchAll(typeof(AddTen)), () => order.Add("ten")));
        lifetime.Add(() => order.Add("action"));
        Assert.True(lifetime.Install("hundred", harmony => harmony.PatchAll(typeof(AddHundred)), () => order.Add("hundred")));
        // 111 = 1 + 10 + 100, so both groups are active.
        Assert.Equal(111, Target.Value());

        lifetime.Dispose();

        Assert.Equal(new[] { "hundred", "action", "ten" }, order);
        Assert.Equal(1, Target.Value());
    }

    [Fact]
    public void GroupWhoseInstallThrowsIsReleasedAndUnpatchedAtOnceWhileTheNextInstalls()
    {
        var released = new List<string>();
        var log = new ManualLogSource("test");
        var warnings = new List<LogEventArgs>();
        log.LogEvent += (_, args) => warnings.Add(args);
        var lifetime = new PluginLifetime("tests.lifetime", log);
        try
        {
            bool broken = lifetime.Install("broken", harmony =>
            {
                harmony.PatchAll(typeof(AddHundred));
                throw new InvalidOperationException("missing game member");
            }, () => released.Add("broken"));

            Assert.False(broken);
            Assert.Equal(new[] { "broken" }, released);
            Assert.Equal(LogLevel.Warning, Assert.Single(warnings).Level);
            // The result is back to 1, so the AddHundred postfix applied before the throw has
            // already been removed.
            Assert.Equal(1, Target.Value());

            Assert.True(lifetime.Install("ten", harmony => harmony.PatchAll(typeof(AddTen)), () => released.Add("ten")));
            Assert.Equal(11, Target.Value());
        }
        finally
        {
            lifetime.Dispose();
        }
        // Dispose releases only "ten"; the broken group, already released, is not released a
        // second time.
        Assert.Equal(new[] { "broken", "ten" }, released);
    }
}
