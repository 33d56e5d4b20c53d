/*
 * Tests the plugin's start and stop against the Mod Core host from PluginTest. A normal start
 * registers settings, namespaces and Harmony patches and activates the module. A start without Mod
 * Core must fail and leave no patches behind. A stop must undo every registration so that others
 * can reuse them.
 */
using System;
using System.IO;
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class StartStopTests : PluginTest
{
    [Fact]
    public void AwakeRegistersEverythingPatchesTheGameAndGoesActive()
    {
        // Cleared first so the assertion below shows that starting the plugin marks the game as
        // modded.
        Game.isModded = false;
        Start();

        Assert.Contains("Better Combat 0.5.5 loaded; server policy schema 6, protocol 8.", Log.ToString());
        Assert.Equal(ModuleRuntimeState.Active, Core.Modules.GetState(Plugin.ModuleId));
        Assert.Equal(38, Core.Configuration.GetSettings(Plugin.ModuleId).Count);
        // Another module claiming any of these reserved prefixes throws.
        foreach (var (kind, prefix) in new[] { (NamespaceKind.EventType, "melnoto.bc.x"), (NamespaceKind.ProtocolFamily, "melnoto.bc.net.x"), (NamespaceKind.Metric, "melnoto.bc.x") })
            Assert.Throws<InvalidOperationException>(() => Core.Namespaces.Register(new ModuleId("other"), kind, prefix, 1));
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.True(Game.isModded);
        Assert.True(Plugin.Policy.Enabled);
    }

    [Fact]
    public void AwakeWithoutModCoreLogsReleasesPatchesNothingAndRethrows()
    {
        ModCoreApi.Stop();

        // The start rethrows and leaves Settings null, yet the config file has already been
        // written.
        Assert.Throws<InvalidOperationException>(() => Start());

        Assert.Contains("Better Combat failed to initialize safely", Log.ToString());
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Null(Plugin.Settings);
        Assert.True(File.Exists(ConfigPath));
    }

    [Fact]
    public void OnDestroyRemovesPatchesRegistrationsAndMetrics()
    {
        Start();
        var player = LocalPlayer();
        player.Damage(Hit(Spawn<Humanoid>(), 5f));
        Assert.Equal(1, Core.Metrics.Get(Plugin.ModuleId, "hits_resolved"));

        Stop();

        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Assert.Equal(ModuleRuntimeState.Unknown, Core.Modules.GetState(Plugin.ModuleId));
        Assert.Empty(Core.Configuration.GetSettings(Plugin.ModuleId));
        Assert.Equal(0, Core.Metrics.Get(Plugin.ModuleId, "hits_resolved"));
        // Registering the same namespace, policy schema and message again succeeds once the plugin
        // has released them.
        Core.Namespaces.Register(new ModuleId("other"), NamespaceKind.Metric, "melnoto.bc.", 1);
        Core.Policies.Register(new PolicyDescriptor(Plugin.ModuleId, 6, 1024, _ => string.Empty));
        Core.Network.Register(new NetworkMessageDescriptor(Plugin.ModuleId, 2, 8, NetworkDirection.ServerToClient, 64, 0UL), (_, _) => { });
    }
}
