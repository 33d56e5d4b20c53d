/*
 * Helpers that feed combat events into the core rule pipelines: unique action ids, item
 * identities, and a durability step that lets the durability pipeline revise or veto wear already
 * applied to an item.
 */
using System;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat
{
    internal static class CombatRulesBridge
    {
        private static long _actionCounter;
        internal static string Action(string kind)
        {
            // Interlocked keeps ids unique across threads; Action("x") returns x:1, then x:2.
            return kind + ":" + System.Threading.Interlocked.Increment(ref _actionCounter);
        }
        internal static double Now => Time.unscaledTime;
        internal static CombatItem Item(ItemDrop.ItemData item)
        {
            if (item == null) return CombatItem.None;
            var name = item.m_dropPrefab
                ? Utils.GetPrefabName(item.m_dropPrefab)
                : item.m_shared.m_name;
            // The key combines name, quality and the item object's hash code, so quality 2 gives
            // the name, then :q2:, then that hash.
            return new CombatItem(name + ":q" + item.m_quality + ":"
                + item.GetHashCode(), name, item);
        }
        internal static void ApplyDurability(Character actor, ItemDrop.ItemData item,
            float before, DurabilityUseKind kind, string action)
        {
            if (item == null || before < 0) return;
            // Loss is measured after the game's own wear: before 100 and current 97 give 3; a
            // decision loss of 1 leaves 99, and a veto restores 100.
            var loss = Mathf.Max(0, before - item.m_durability);
            if (loss <= 0) return;
            var context = new DurabilityRuleContext(action,
                CombatIdentity.Actor(actor), Item(item), kind, before, loss,
                CombatIdentity.Context(actor), Now, true);
            var fallback = new DurabilityRuleDecision(loss, true, string.Empty);
            var decision = Plugin.Core.Rules.GetDurabilityPipeline()
                .Evaluate(context, fallback);
            var effective = decision.Decision ?? fallback;
            item.m_durability = effective.Apply && !decision.Vetoed
                ? Mathf.Max(0, before - effective.DurabilityLoss)
                : before;
        }
    }
}
