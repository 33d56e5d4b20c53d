/*
 * Connects BetterCombat to Mod Core by owning a CombatNetwork and forwarding per-frame ticks to it
 * and then to the shared combat-state tracker. It also turns each exchange between two characters
 * into combat observations for whichever sides are players. Leaving or stopping a world triggers
 * Reset, which drops the network connection and clears several static patch caches. CombatIdentity
 * builds the string ids these observations use.
 */
using System;
using MELNOTO.BetterCombat.Patches;
using MELNOTO.ModCore.API;
using UnityEngine;
namespace MELNOTO.BetterCombat;
internal sealed class BetterCombatRuntime : IDisposable
{
    private readonly ICoreServices _core; private readonly CombatNetwork _network;
    internal BetterCombatRuntime(ICoreServices core, BetterCombatConfig config, System.Collections.Generic.IList<IDisposable> ownerRegistrations)
    {
        _core = core; _network = new CombatNetwork(core, config);
        // The subscriptions go into the caller's list, which owns their disposal.
        ownerRegistrations.Add(core.Lifecycle.Subscribe(Plugin.ModuleId, LifecycleEventKind.WorldStopping, _ => Reset(), 0));
        ownerRegistrations.Add(core.Lifecycle.Subscribe(Plugin.ModuleId, LifecycleEventKind.WorldLeft, _ => Reset(), 0));
    }
    internal void Tick(double now) { _network.Tick(now); _core.CombatState.Tick(now); }
    internal void ObserveCombat(Character first, Character second)
    {
        // Uses unscaled time, so Time.timeScale does not stretch the out-of-combat timer.
        double timestamp = Time.unscaledTime; var flags = CombatIdentity.Context(first, second);
        var firstPlayer = CombatIdentity.PlayerId(first); var secondPlayer = CombatIdentity.PlayerId(second);
        // The conditional tests Unity object truthiness, so a destroyed character yields an empty
        // actor id.
        var secondActor = second? CombatIdentity.Actor(second).ActorId: string.Empty;
        var secondBoss = second != null && second.IsBoss() ? secondActor : string.Empty;
        // Each player side records the other side as opponent, and as boss when it is one; player
        // against player yields two observations.
        if(firstPlayer.Length != 0) _core.CombatState.Observe(new CombatObservation(firstPlayer, timestamp, flags, secondActor, secondBoss, Plugin.Policy.CombatClearDelaySeconds, true));
        if(secondPlayer.Length != 0) _core.CombatState.Observe(new CombatObservation(secondPlayer, timestamp, flags, first? CombatIdentity.Actor(first).ActorId: string.Empty, first != null && first.IsBoss() ? CombatIdentity.Actor(first).ActorId : string.Empty, Plugin.Policy.CombatClearDelaySeconds, true));
    }
    internal void Reset() { _network.ResetConnection(); ResponsiveBlock.Clear(); EquipmentAutomation.Clear(); SpearEquipmentRecovery.Clear(); DodgeInput.Clear(); }
    public void Dispose() { Reset(); _network.Dispose(); }
}
internal static class CombatIdentity
{
    internal static string Key(ZDOID id) => id.UserID + ":" + id.ID;
    internal static CombatActor Actor(Character character)
    {
        if(character == null) return CombatActor.None;
        // Networked characters become "zdo:" plus Key, e.g. user 7 with id 42 gives "zdo:7:42";
        // unnetworked ones fall back to "scene:" plus the instance id.
        var id=character.GetZDOID(); var actorId=id.IsNone()?"scene:"+character.GetInstanceID():"zdo:"+Key(id);
        return new CombatActor(actorId, character, Utils.GetPrefabName(character.gameObject), character.GetHoverName(), character.IsPlayer(), character.IsBoss());
    }
    internal static CombatContextFlags Context(Character first, Character second=null)
    {
        var flags=CombatContextFlags.KnownContext;
        if((first!=null&&first.IsBoss())||(second!=null&&second.IsBoss())) flags|=CombatContextFlags.Boss;
        if(first!=null&&second!=null&&first.IsPlayer()&&second.IsPlayer()) flags|=CombatContextFlags.Pvp;
        return flags;
    }
    internal static string PlayerId(Character character)
    {
        if(character==null||!character.IsPlayer()) return string.Empty;
        // Returns an empty string for null or non-players, which ObserveCombat treats as no player
        // side.
        var id=character.GetZDOID(); return id.IsNone()?"local:"+character.GetInstanceID():"player:"+Key(id);
    }
}
