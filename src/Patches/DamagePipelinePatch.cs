/*
 * Routes owner-side damage, death and skill-gain calls through the rule pipelines on Plugin.Core.
 * The RPC_Damage prefix builds a damage context and either vetoes the hit by skipping the original
 * or swaps in the pipeline's effective hit. It passes a DamageState to the postfix, which compares
 * health and stagger before and after and publishes a hit-resolved event. The CheckDeath prefix
 * lets the death pipeline refuse a death by restoring 1 health, and the RaiseSkill prefix can
 * cancel or rescale the gain factor. In each prefix, a null Decision falls back to an allow
 * decision built from the input.
 */
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches
{
    /// <summary>Carries one validated payload from prefix to postfix.</summary>
    sealed class DamageState
    {
        internal bool Processed;
        internal string Action;
        internal Character Attacker;
        internal Character Defender;
        internal HitData Effective;
        internal float HealthBefore;
        internal bool StaggeringBefore;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class DamagePipelinePatch
    {
        static bool Prefix(Character __instance, ref HitData hit, out DamageState __state)
        {
            // The state is created before any early return, so the postfix always receives an
            // object. Processed stays false unless the hit passed through the pipeline.
            __state = new DamageState();
            if (hit == null || !Plugin.Policy.Enabled || Plugin.Core == null) return true;
            var nview = __instance.GetComponent<ZNetView>();
            // Only the owner of the network view evaluates rules; on other instances the original
            // runs unchanged.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return true;

            var attacker = hit.GetAttacker();
            string action = CombatRulesBridge.Action("damage");
            var context = new DamageRuleContext(
                action,
                CombatIdentity.Actor(attacker),
                CombatIdentity.Actor(__instance),
                hit,
                DamageRulePhase.Final,
                CombatIdentity.Context(attacker, __instance),
                CombatRulesBridge.Now,
                true);
            // This default decision is built from the incoming hit and is used when the pipeline
            // returns no decision.
            var allow = DamageRuleDecision.From(hit);
            var resolution = Plugin.Core.Rules.GetDamagePipeline().Evaluate(context, allow);
            var decision = resolution.Decision ?? allow;
            // Returning false skips RPC_Damage, so no damage is applied, and the postfix sees
            // Processed false and does nothing.
            if (resolution.Vetoed || !decision.ApplyDamage)
            {
                Plugin.Core.Metrics.Increment(Plugin.ModuleId, "damage_vetoed", 1);
                return false;
            }

            // hit is a ref parameter, so the original method receives the pipeline's effective
            // hit.
            hit = decision.EffectiveHit;
            __state.Processed = true;
            __state.Action = action;
            __state.Attacker = attacker;
            __state.Defender = __instance;
            __state.Effective = hit.Clone();
            // Health is clamped at 0 on both sides, so before-and-after comparisons never involve
            // negative values.
            __state.HealthBefore = Mathf.Max(0f, __instance.GetHealth());
            __state.StaggeringBefore = __instance.IsStaggering();
            return true;
        }

        static void Postfix(DamageState __state)
        {
            if (__state == null || !__state.Processed || !__state.Defender) return;
            float healthAfter = Mathf.Max(0f, __state.Defender.GetHealth());
            // The hit counts as staggering only if the stagger began during it, not if the
            // defender was already staggering.
            bool staggered = !__state.StaggeringBefore && __state.Defender.IsStaggering();
            bool dodged = __state.Effective.m_dodgeable &&
                          __state.Defender.IsDodgeInvincible();
            // The flag computed from unchanged health and no dodge is true, for example, when
            // health reads 50 before and 50 after a hit that was not dodged.
            Plugin.Core.Events.Publish(Plugin.ModuleId, new CombatHitResolvedEvent(
                __state.Action,
                CombatActorSnapshot.From(CombatIdentity.Actor(__state.Attacker)),
                CombatActorSnapshot.From(CombatIdentity.Actor(__state.Defender)),
                new CombatHitSnapshot(__state.Effective),
                CombatIdentity.Context(__state.Attacker, __state.Defender),
                __state.HealthBefore,
                healthAfter,
                healthAfter == __state.HealthBefore && !dodged,
                dodged,
                staggered,
                CombatRulesBridge.Now,
                true));
            // The combat observation and the hits_resolved metric only count hits that actually
            // lowered health.
            if (healthAfter < __state.HealthBefore)
            {
                Plugin.Runtime?.ObserveCombat(__state.Attacker, __state.Defender);
                Plugin.Core.Metrics.Increment(Plugin.ModuleId, "hits_resolved", 1);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    static class DeathPipelinePatch
    {
        static bool Prefix(Character __instance)
        {
            // The prefix only steps in when health is at or below zero; the original handles every
            // other case.
            if (!__instance || __instance.GetHealth() > 0f || Plugin.Core == null) return true;
            var nview = __instance.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return true;

            var context = new DeathRuleContext(
                CombatRulesBridge.Action("death"),
                CombatIdentity.Actor(__instance),
                CombatActor.None,
                null,
                CombatIdentity.Context(__instance) | CombatContextFlags.Authoritative,
                CombatRulesBridge.Now,
                true);
            var allow = new DeathRuleDecision(
                true, CombatPolicyOverride.Default, CombatPolicyOverride.Default,
                CombatPolicyOverride.Default);
            var resolution = Plugin.Core.Rules.GetDeathPipeline().Evaluate(context, allow);
            var decision = resolution.Decision ?? allow;
            // Either a veto or AllowDeath false keeps the character alive.
            if (!resolution.Vetoed && decision.AllowDeath) return true;
            // Health is reset to 1 and the original CheckDeath is skipped, so the character
            // survives this check.
            __instance.SetHealth(1f);
            Plugin.Core.Metrics.Increment(Plugin.ModuleId, "deaths_vetoed", 1);
            return false;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    static class SkillGainPipelinePatch
    {
        static readonly AccessTools.FieldRef<Skills, Player> PlayerRef =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        static bool Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            // Negative factors pass straight to the original without rule evaluation.
            if (Plugin.Core == null || factor < 0f) return true;
            var player = PlayerRef.Invoke(__instance);
            var context = new SkillGainRuleContext(
                CombatRulesBridge.Action("skill"),
                CombatIdentity.Actor(player),
                skillType,
                factor,
                CombatIdentity.Context(player),
                CombatRulesBridge.Now,
                true);
            var allow = new SkillGainRuleDecision(factor);
            var resolution = Plugin.Core.Rules.GetSkillGainPipeline().Evaluate(context, allow);
            var decision = resolution.Decision ?? allow;
            // Returning false skips RaiseSkill, so the skill gains nothing at all.
            if (resolution.Vetoed || !decision.Apply) return false;
            // factor is a ref parameter, so the original raises the skill by the pipeline's
            // amount.
            factor = decision.Amount;
            return true;
        }
    }
}
