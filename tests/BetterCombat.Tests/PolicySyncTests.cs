/*
 * Tests how the combat policy travels from server to client through Mod Core's network and policy
 * services, driven by PluginTest's Start, Frame and lifecycle events. The server broadcasts a
 * revisioned snapshot when policy settings change. A second CoreServices built by ClientPeer
 * receives it and, on Tick, applies it to the shared Plugin.Policy. The last test checks
 * CombatPolicy's serializer and validator directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using MELNOTO.ModCore.API;
using UnityEngine;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class PolicySyncTests : PluginTest
{
    /// <summary>
    /// Message 2 from server to client; its size limit leaves room beyond the largest policy for
    /// the revision and the byte-array length that Package writes ahead of the policy bytes.
    /// </summary>
    private static readonly NetworkMessageDescriptor Snapshot = new NetworkMessageDescriptor(Plugin.ModuleId, 2,
        Plugin.ProtocolVersion, NetworkDirection.ServerToClient, CombatPolicy.MaximumBytes + 32, 0UL);

    /// <summary>A client peer of its own; its ZNet comes before the server's, which stays current.</summary>
    private (CoreServices Core, CombatNetwork Network) ClientPeer(ZNet world)
    {
        var core = new CoreServices();
        core.Network.LocalZNet = world;
        // A config file of its own keeps the client's settings apart from the server's.
        var config = new BetterCombatConfig(new ConfigFile(Path.Combine(ConfigFolder, "client.cfg"), true, null));
        return (core, new CombatNetwork(core, config));
    }

    /// <summary>
    /// Revision first, then bytes, the order receivers read in, so a package holding only the
    /// revision is cut short.
    /// </summary>
    private static ZPackage Package(long revision, byte[] bytes)
    {
        var package = new ZPackage();
        package.Write(revision);
        package.Write(bytes);
        return package;
    }

    [Fact]
    public void ServerBroadcastsItsPolicyAndRebroadcastsOnlyChangedPolicySettings()
    {
        Start();
        var client = new CoreServices();
        var revisions = new List<long>();
        client.Network.Register(Snapshot, (_, payload) => revisions.Add(payload.ReadLong()));
        Core.Network.Connect(client.Network);
        Plugin.Settings.DodgeStaminaMultiplier.Value = 2f;
        Frame();
        // One snapshot after the first frame, and its revision matches what the server applied to
        // itself.
        Assert.Single(revisions);
        Assert.True(Core.Policies.TryGetSnapshot(Plugin.ModuleId, out var applied));
        Assert.Equal(revisions[0], applied.Revision);

        Plugin.Settings.PerfectBlockWindow.Value = 0.4f;
        Frame();
        // A change to a policy setting is broadcast again under a higher revision.
        Assert.Equal(2, revisions.Count);
        Assert.True(revisions[1] > revisions[0]);
        Assert.Equal(0.4f, Plugin.Policy.PerfectBlockWindow);

        // BowZoomFov triggers no broadcast, and moving PerfectBlockWindow away and back within one
        // frame leaves the policy unchanged, so the count stays at two.
        Plugin.Settings.BowZoomFov.Value = 50f;
        Frame();
        Plugin.Settings.PerfectBlockWindow.Value = 0.5f;
        Plugin.Settings.PerfectBlockWindow.Value = 0.4f;
        Frame();
        Assert.Equal(2, revisions.Count);
    }

    [Fact]
    public void ClientWaitsForTheServerPolicyAndRefusesABadSnapshot()
    {
        var clientWorld = Track(new GameObject("client ZNet")).AddComponent<ZNet>();
        Start();
        Plugin.Settings.PerfectBlockWindow.Value = 0.4f;
        Plugin.Settings.DebugLogging.Value = true;
        Frame();
        var client = ClientPeer(clientWorld);

        // Until a snapshot arrives, the client's ticks keep the shared policy disabled; once
        // connected, it is applied by time 1 but not at 0.5.
        client.Network.Tick(0d, false);
        Assert.False(Plugin.Policy.Enabled);
        Core.Network.Connect(client.Core.Network);
        client.Network.Tick(0.5d, false);
        Assert.False(Plugin.Policy.Enabled);
        client.Network.Tick(1d, false);
        Assert.True(Plugin.Policy.Enabled);
        Assert.Equal(0.4f, Plugin.Policy.PerfectBlockWindow);
        Assert.True(client.Core.Policies.TryGetSnapshot(Plugin.ModuleId, out var accepted));
        Assert.Contains("Applied server combat policy revision " + accepted.Revision + ".", Log.ToString());

        // A well-formed packet with an out-of-range value is refused by Mod Core's validation, and
        // one holding only the revision fails to decode; neither replaces the accepted policy or
        // its revision.
        var outOfRange = new CombatPolicy { PerfectBlockWindow = 7f }.Serialize();
        Core.Network.SendToPeer(client.Core.Network.PeerId, Snapshot, Package(accepted.Revision + 1, outOfRange), 0, NetworkMessageFlags.Reliable);
        Assert.Contains("Mod Core rejected server combat policy: PerfectBlockWindow must be between", Log.ToString());
        var cut = new ZPackage();
        cut.Write(accepted.Revision + 2);
        Core.Network.SendToPeer(client.Core.Network.PeerId, Snapshot, cut, 0, NetworkMessageFlags.Reliable);
        Assert.Contains("Malformed combat policy packet rejected", Log.ToString());
        Assert.Equal(0.4f, Plugin.Policy.PerfectBlockWindow);
        Assert.True(client.Core.Policies.TryGetSnapshot(Plugin.ModuleId, out var kept));
        Assert.Equal(accepted.Revision, kept.Revision);
    }

    [Fact]
    public void WorldStoppingOrLeftResetsTheConnectionCachesAndPolicy()
    {
        Start();
        var player = LocalPlayer();
        var axe = Equip(player, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes));
        player.m_swimming = true;
        player.m_onGround = false;
        Frame();
        Assert.True(Plugin.Policy.Enabled);

        // Stopping the world disables the policy and drops the applied snapshot; the next frame
        // enables it again.
        Core.Lifecycle.Raise(LifecycleEventKind.WorldStopping);

        Assert.False(Plugin.Policy.Enabled);
        Assert.False(Core.Policies.TryGetSnapshot(Plugin.ModuleId, out _));
        player.m_onGround = true;
        Frame();
        Assert.True(Plugin.Policy.Enabled);
        // The axe equipped before the stop is no longer the current weapon.
        Assert.Null(player.GetCurrentWeapon());
        Core.Lifecycle.Raise(LifecycleEventKind.WorldLeft);
        Assert.False(Plugin.Policy.Enabled);
    }

    [Fact]
    public void PolicyPayloadRules()
    {
        var policy = new CombatPolicy { KnockbackSpeed = 3f, BlockCancel = BlockCancelMode.Full };
        var bytes = policy.Serialize();
        // A round trip reproduces the same bytes.
        Assert.True(CombatPolicy.TryDeserialize(bytes, out var copy, out _));
        Assert.Equal(bytes, copy.Serialize());

        string error;
        var otherSchema = (byte[])bytes.Clone();
        // Byte 0 holds the schema number.
        otherSchema[0] = 5;
        Assert.False(CombatPolicy.TryDeserialize(otherSchema, out _, out error));
        Assert.Equal("Unsupported policy schema 5.", error);
        // Extra, missing, oversized or empty input is rejected, as are an undefined BlockCancel
        // value and a NaN chance.
        Assert.False(CombatPolicy.TryDeserialize([.. bytes, 0], out _, out error));
        Assert.Equal("Policy contains trailing data.", error);
        Assert.False(CombatPolicy.TryDeserialize(bytes[..^1], out _, out error));
        Assert.StartsWith("Policy could not be decoded", error);
        Assert.False(CombatPolicy.TryDeserialize(new byte[CombatPolicy.MaximumBytes + 1], out _, out error));
        Assert.Equal("Policy payload exceeds 1024 bytes.", error);
        Assert.False(CombatPolicy.TryDeserialize(Array.Empty<byte>(), out _, out error));
        Assert.False(CombatPolicy.TryDeserialize(new CombatPolicy { BlockCancel = (BlockCancelMode)9 }.Serialize(), out _, out error));
        Assert.Equal("BlockCancel is invalid.", error);
        Assert.False(CombatPolicy.TryDeserialize(new CombatPolicy { ArrowRecoveryChance = float.NaN }.Serialize(), out _, out error));
    }
}
