// Stand-in for the Mod Core API's combat services (MELNOTO.ModCore.API): a small working replacement
// written from its callers. The combat state keeps who is in combat until a player's clear delay runs out;
// each rule pipeline runs the rules other modules registered (a veto wins, else the last decision, else the
// caller's fallback); the contexts, decisions and events carry what their callers hand in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELNOTO.ModCore.API
{
    [Flags]
    public enum CombatContextFlags { None = 0, KnownContext = 1, Pvp = 2, Boss = 4, Authoritative = 8 }

    public sealed record CombatActor(string ActorId, Character Character, string PrefabName, string DisplayName, bool IsPlayer, bool IsBoss)
    {
        public static readonly CombatActor None = new CombatActor(string.Empty, null, string.Empty, string.Empty, false, false);
    }

    public sealed record CombatActorSnapshot(string ActorId, string PrefabName, string DisplayName, bool IsPlayer, bool IsBoss)
    {
        public static readonly CombatActorSnapshot None = From(CombatActor.None);
        public static CombatActorSnapshot From(CombatActor actor)
            => new CombatActorSnapshot(actor.ActorId, actor.PrefabName, actor.DisplayName, actor.IsPlayer, actor.IsBoss);
    }

    public sealed record CombatItem(string ItemKey, string Name, ItemDrop.ItemData Item)
    {
        public static readonly CombatItem None = new CombatItem(string.Empty, string.Empty, null);
    }

    public sealed record CombatItemSnapshot(string ItemKey, string Name)
    {
        public static CombatItemSnapshot From(CombatItem item) => new CombatItemSnapshot(item.ItemKey, item.Name);
    }

    public sealed class CombatHitSnapshot
    {
        public CombatHitSnapshot(HitData hit) => TotalDamage = hit.GetTotalDamage();

        public float TotalDamage { get; }
    }

    public sealed record CombatObservation(string PlayerId, double Timestamp, CombatContextFlags Flags, string OpponentId, string BossId,
        float ClearDelaySeconds, bool Hostile);

    public sealed class CombatStateService
    {
        private readonly Dictionary<string, CombatObservation> _players = new Dictionary<string, CombatObservation>();

        public void Observe(CombatObservation observation) => _players[observation.PlayerId] = observation;

        /// <summary>Clears each player whose clear delay has run out since his last observation.</summary>
        public void Tick(double now)
        {
            foreach (var player in _players.Values.Where(observation => now >= observation.Timestamp + observation.ClearDelaySeconds).ToList())
                _players.Remove(player.PlayerId);
        }

        public bool TryGetState(string playerId, out CombatObservation observation) => _players.TryGetValue(playerId, out observation);
    }

    public enum CombatPolicyOverride { Default, ForceEnabled, ForceDisabled }
    public enum DamageRulePhase { Final }
    public enum BlockRulePhase { BeforeProcessing }
    public enum DurabilityUseKind { BlockPayment }

    public sealed record DamageRuleContext(string Action, CombatActor Attacker, CombatActor Defender, HitData Hit, DamageRulePhase Phase,
        CombatContextFlags Flags, double Time, bool Authoritative);

    public sealed record DamageRuleDecision(HitData EffectiveHit, bool ApplyDamage)
    {
        public static DamageRuleDecision From(HitData hit) => new DamageRuleDecision(hit, true);
    }

    public sealed record BlockRuleContext(string Action, CombatActor Attacker, CombatActor Defender, CombatItem Blocker, HitData Hit,
        BlockRulePhase Phase, bool PerfectBlock, float BlockTimer, float StaminaCost, CombatContextFlags Flags, double Time, bool Authoritative);

    public sealed record BlockRuleDecision(bool AllowBlock, CombatPolicyOverride PerfectBlock, float BlockPowerMultiplier,
        float StaminaCostMultiplier, float DurabilityMultiplier, bool ApplyDurability);

    public sealed record DeathRuleContext(string Action, CombatActor Victim, CombatActor Killer, HitData Hit, CombatContextFlags Flags,
        double Time, bool Authoritative);

    public sealed record DeathRuleDecision(bool AllowDeath, CombatPolicyOverride DropItems, CombatPolicyOverride SkillLoss,
        CombatPolicyOverride Tombstone);

    public sealed record DurabilityRuleContext(string Action, CombatActor Actor, CombatItem Item, DurabilityUseKind Kind, float DurabilityBefore,
        float DurabilityLoss, CombatContextFlags Flags, double Time, bool Authoritative);

    public sealed record DurabilityRuleDecision(float DurabilityLoss, bool Apply, string Reason);

    public sealed record SkillGainRuleContext(string Action, CombatActor Actor, Skills.SkillType Skill, float Amount, CombatContextFlags Flags,
        double Time, bool Authoritative);

    public sealed record SkillGainRuleDecision(float Amount, bool Apply = true);

    public sealed record RuleResolution<TDecision>(TDecision Decision, bool Vetoed) where TDecision : class
    {
        public static RuleResolution<TDecision> Veto() => new RuleResolution<TDecision>(null, true);
        public static RuleResolution<TDecision> Decide(TDecision decision) => new RuleResolution<TDecision>(decision, false);
    }

    public sealed class RulePipeline<TContext, TDecision> where TDecision : class
    {
        private readonly List<Func<TContext, RuleResolution<TDecision>>> _rules = new List<Func<TContext, RuleResolution<TDecision>>>();

        /// <summary>A rule answers a veto, a decision, or null for no opinion.</summary>
        public IDisposable Register(ModuleId owner, Func<TContext, RuleResolution<TDecision>> rule)
        {
            _rules.Add(rule);
            return new Registration(() => _rules.Remove(rule));
        }

        public RuleResolution<TDecision> Evaluate(TContext context, TDecision fallback)
        {
            TDecision decision = null;
            foreach (var rule in _rules.ToList())
            {
                var resolution = rule(context);
                if (resolution == null) continue;
                if (resolution.Vetoed) return resolution;
                decision = resolution.Decision ?? decision;
            }
            return RuleResolution<TDecision>.Decide(decision ?? fallback);
        }
    }

    public sealed class RuleRegistry
    {
        private readonly RulePipeline<DamageRuleContext, DamageRuleDecision> _damage = new RulePipeline<DamageRuleContext, DamageRuleDecision>();
        private readonly RulePipeline<BlockRuleContext, BlockRuleDecision> _block = new RulePipeline<BlockRuleContext, BlockRuleDecision>();
        private readonly RulePipeline<DeathRuleContext, DeathRuleDecision> _death = new RulePipeline<DeathRuleContext, DeathRuleDecision>();
        private readonly RulePipeline<DurabilityRuleContext, DurabilityRuleDecision> _durability = new RulePipeline<DurabilityRuleContext, DurabilityRuleDecision>();
        private readonly RulePipeline<SkillGainRuleContext, SkillGainRuleDecision> _skillGain = new RulePipeline<SkillGainRuleContext, SkillGainRuleDecision>();

        public RulePipeline<DamageRuleContext, DamageRuleDecision> GetDamagePipeline() => _damage;
        public RulePipeline<BlockRuleContext, BlockRuleDecision> GetBlockPipeline() => _block;
        public RulePipeline<DeathRuleContext, DeathRuleDecision> GetDeathPipeline() => _death;
        public RulePipeline<DurabilityRuleContext, DurabilityRuleDecision> GetDurabilityPipeline() => _durability;
        public RulePipeline<SkillGainRuleContext, SkillGainRuleDecision> GetSkillGainPipeline() => _skillGain;
    }

    public sealed record CombatHitResolvedEvent(string Action, CombatActorSnapshot Attacker, CombatActorSnapshot Defender, CombatHitSnapshot Hit,
        CombatContextFlags Flags, float HealthBefore, float HealthAfter, bool Prevented, bool Dodged, bool Staggered, double Time, bool Authoritative);

    public sealed record CombatBlockResolvedEvent(string Action, CombatActorSnapshot Attacker, CombatActorSnapshot Defender, CombatItemSnapshot Blocker,
        bool Perfect, float IncomingDamage, float BlockedDamage, float StaminaSpent, CombatContextFlags Flags, double Time, bool Authoritative);

    public sealed record CombatDodgeResolvedEvent(string Action, CombatActorSnapshot Actor, CombatActorSnapshot Opponent, bool Perfect,
        float StaminaSpent, float StaminaRefunded, CombatContextFlags Flags, double Time, bool Authoritative);
}
