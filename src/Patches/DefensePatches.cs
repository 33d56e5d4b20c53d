/*
 * Wraps Humanoid.BlockAttack so a block pipeline can veto a block, force or deny a perfect block,
 * and scale stamina drain. It also scales dodge stamina cost. The prefix saves the block timer,
 * both drain values, stamina, incoming damage and blocker durability into a BlockState. It then
 * temporarily overwrites the timer and drains for the original method, and the postfix writes the
 * saved values back. Unless the block was vetoed, the postfix then applies durability use,
 * publishes a block-resolved event with blocked damage and stamina spent, and shows perfect-block
 * feedback.
 */
using System;
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;
namespace MELNOTO.BetterCombat.Patches
{
    /// <summary>
    /// Carries data from prefix to postfix. DurabilityBefore stays -1 when no blocker item was
    /// found.
    /// </summary>
    sealed class BlockState
    {
        internal bool Changed;
        internal bool Vetoed;
        internal float Timer, Drain, PerfectDrain, DurabilityBefore = -1f;
        internal float StaminaBefore, Incoming;
        internal bool Perfect;
        internal string Action;
        internal ItemDrop.ItemData Item;
        internal Character Attacker;
        internal Humanoid Defender;
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    static class BlockAttackPatch
    {
        static readonly AccessTools.FieldRef<Humanoid,float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid,float>("m_blockTimer");
        static bool Prefix(Humanoid __instance, HitData hit, Character attacker,
                           ref bool __result, out BlockState __state)
        {
            __state = new BlockState();
            // Returning here leaves Changed false, so the postfix restores nothing.
            if (!Plugin.Policy.Enabled || hit == null || Plugin.Core == null) return true;
            __state.Changed = true;
            __state.Defender = __instance;
            __state.Attacker = attacker;
            __state.Timer = BlockTimer(__instance);
            __state.Drain = __instance.m_blockStaminaDrain;
            __state.PerfectDrain = __instance.m_perfectBlockStaminaDrain;
            __state.StaminaBefore = __instance is Player player ? player.GetStamina() : 0f;
            __state.Incoming = hit.GetTotalDamage();
            // A block is perfect when the hit is melee and the timer lies in [0,
            // PerfectBlockWindow). For example, with a window of 0.25, a timer of 0.1 qualifies,
            // and -1 (block released) does not.
            __state.Perfect = DefenseRules.CanPerfectBlock(hit.m_ranged) && __state.Timer >= 0f &&
                __state.Timer < Plugin.Policy.PerfectBlockWindow;
            __state.Action = CombatRulesBridge.Action("block");
            __state.Item = Traverse.Create(__instance).Method("GetCurrentBlocker")
                .GetValue<ItemDrop.ItemData>();
            if (__state.Item != null) __state.DurabilityBefore = __state.Item.m_durability;
            var context = new BlockRuleContext(__state.Action,
                CombatIdentity.Actor(attacker), CombatIdentity.Actor(__instance),
                CombatRulesBridge.Item(__state.Item), hit,
                BlockRulePhase.BeforeProcessing, __state.Perfect,
                Mathf.Max(0f, __state.Timer), 0f, CombatIdentity.Context(attacker, __instance),
                CombatRulesBridge.Now, true);
            // The default decision's stamina multiplier depends on whether the block is currently
            // judged perfect.
            var allow = new BlockRuleDecision(true, CombatPolicyOverride.Default, 1f,
                __state.Perfect ? Plugin.Policy.PerfectBlockStaminaMultiplier :
                                  Plugin.Policy.BlockStaminaMultiplier, 1f, true);
            var result = Plugin.Core.Rules.GetBlockPipeline().Evaluate(context, allow);
            var decision = result.Decision ?? allow;
            if (result.Vetoed || !decision.AllowBlock)
            {
                __state.Vetoed = true;
                // With __result false and the original skipped, the block fails. The postfix still
                // restores the fields, then stops before durability and the event.
                __result = false;
                return false;
            }
            if (decision.PerfectBlock == CombatPolicyOverride.ForceEnabled)
                __state.Perfect = DefenseRules.CanPerfectBlock(hit.m_ranged);
            if (decision.PerfectBlock == CombatPolicyOverride.ForceDisabled)
                __state.Perfect = false;
            // The original method reads this timer: 0 for a perfect block, otherwise at least
            // 0.251, so a saved 0.1 becomes 0.251 and a saved 0.6 stays 0.6.
            BlockTimer(__instance) = __state.Perfect ? 0f : Mathf.Max(0.251f, __state.Timer);
            // Both drains are scaled only for the duration of the original call, because the
            // postfix writes the saved values back.
            __instance.m_blockStaminaDrain *= decision.StaminaCostMultiplier;
            __instance.m_perfectBlockStaminaDrain *= decision.StaminaCostMultiplier;
            return true;
        }
        static void Postfix(Humanoid __instance, HitData hit,
                            bool __result, BlockState __state)
        {
            if (__state == null || !__state.Changed) return;
            // The restore runs before the veto check, so the fields are reset on every path where
            // Changed is true.
            BlockTimer(__instance) = __state.Timer;
            __instance.m_blockStaminaDrain = __state.Drain;
            __instance.m_perfectBlockStaminaDrain = __state.PerfectDrain;
            if (__state.Vetoed) return;
            CombatRulesBridge.ApplyDurability(__instance, __state.Item,
                __state.DurabilityBefore, DurabilityUseKind.BlockPayment, __state.Action);
            // Blocked damage is incoming minus what remains on hit after the original. For
            // example, 40 incoming and 10 remaining reports 30. Stamina spent uses before minus
            // after, and is 0 for non-players.
            float unblocked = hit?.GetTotalDamage() ?? __state.Incoming;
            Plugin.Core.Events.Publish(Plugin.ModuleId, new CombatBlockResolvedEvent(
                __state.Action, CombatActorSnapshot.From(CombatIdentity.Actor(__state.Attacker)),
                CombatActorSnapshot.From(CombatIdentity.Actor(__instance)),
                CombatItemSnapshot.From(CombatRulesBridge.Item(__state.Item)),
                __state.Perfect, Mathf.Max(0f, __state.Incoming),
                Mathf.Max(0f, __state.Incoming - unblocked),
                Mathf.Max(0f, __state.StaminaBefore -
                    (__instance is Player player ? player.GetStamina() : 0f)),
                CombatIdentity.Context(__state.Attacker, __instance),
                CombatRulesBridge.Now, true));
            if (__result) Plugin.Runtime?.ObserveCombat(__state.Attacker, __instance);
            // The feedback shows the saved timer in milliseconds, for example 0.123 s as 123 ms.
            if (__result && __state.Perfect)
                TrainingFeedback.Show(__instance, "Perfect block · " +
                    Mathf.RoundToInt(__state.Timer * 1000f) + " ms");
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
    static class DodgeStaminaPatch
    {
        static void Postfix(ref float __result)
        {
            // The multiplied cost is clamped so it never goes below zero.
            if (Plugin.Policy.Enabled)
                __result = Mathf.Max(0f, __result * Plugin.Policy.DodgeStaminaMultiplier);
        }
    }
}
