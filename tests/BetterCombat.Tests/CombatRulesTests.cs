using System.Collections.Generic;
using MELNOTO.ModCore.API;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class CombatRulesTests : PluginTest
{
    /// <summary>
    /// A second module id, so the rules and the event subscription below belong to a module other
    /// than the plugin.
    /// </summary>
    private static readonly ModuleId Other = new ModuleId("other");

    [Fact]
    public void HitsAndBlocksPutPlayersInCombatUntilTheClearDelayRunsOut()
    {
        Start();
        var player = LocalPlayer();
        var boss = Spawn<Humanoid>();
        boss.m_boss = true;
        var playerId = CombatIdentity.PlayerId(player);

        player.Damage(Hit(boss, 5f));

        Assert.True(Core.CombatState.TryGetState(playerId, out var state));
        Assert.Equal(CombatIdentity.Actor(boss).ActorId, state.OpponentId);
        Assert.Equal(state.OpponentId, state.BossId);
        Assert.Equal(CombatContextFlags.KnownContext | CombatContextFlags.Boss, state.Flags);
        // The state survives 3.9 seconds and is gone after 0.2 more (4.1 in total), which pins the
        // clear delay between those two times.
        Frame(3.9f);
        Assert.True(Core.CombatState.TryGetState(playerId, out _));
        Frame(0.2f);
        Assert.False(Core.CombatState.TryGetState(playerId, out _));

        var rival = Spawn<Player>();
        Equip(player, Item(ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Swords));
        // A block against another player's hit puts that attacker in combat with the PvP flag,
        // with the blocking player as its opponent.
        Assert.True(player.BlockAttack(Hit(rival, 5f), rival));
        Assert.True(Core.CombatState.TryGetState(CombatIdentity.PlayerId(rival), out var rivalState));
        Assert.Equal(CombatIdentity.Actor(player).ActorId, rivalState.OpponentId);
        Assert.Equal(CombatContextFlags.KnownContext | CombatContextFlags.Pvp, rivalState.Flags);
        // The player is in combat again, though its state from the boss hit was cleared above, so
        // blocking renews the blocker's state as well.
        Assert.True(Core.CombatState.TryGetState(playerId, out _));
    }

    [Fact]
    public void DamageRulesVetoOrRewriteHitsAndResolvedHitsArePublished()
    {
        Start();
        var player = LocalPlayer();
        var enemy = Spawn<Humanoid>();
        var events = new List<CombatHitResolvedEvent>();
        Core.Events.Subscribe<CombatHitResolvedEvent>(Other, events.Add);
        var halve = Core.Rules.GetDamagePipeline().Register(Other, context =>
        {
            var hit = context.Hit.Clone();
            hit.m_damage.m_slash /= 2f;
            return RuleResolution<DamageRuleDecision>.Decide(new DamageRuleDecision(hit, true));
        });

        player.Damage(Hit(enemy, 40f));

        // The rule halves the 40 slash to 20, so 100 health drops to 80; the published event
        // carries the rewritten 20, not the 40 that was sent.
        Assert.Equal(80f, player.GetHealth());
        var resolved = Assert.Single(events);
        Assert.Equal((100f, 80f, 20f, false, false), (resolved.HealthBefore, resolved.HealthAfter, resolved.Hit.TotalDamage, resolved.Staggered, resolved.Dodged));

        // Disposing the registration removes the halving rule; the veto then blocks the next hit
        // outright: health stays 80, no second event is published and damage_vetoed counts 1.
        halve.Dispose();
        Core.Rules.GetDamagePipeline().Register(Other, _ => RuleResolution<DamageRuleDecision>.Veto());
        player.Damage(Hit(enemy, 40f));
        Assert.Equal(80f, player.GetHealth());
        Assert.Single(events);
        Assert.Equal(1, Core.Metrics.Get(Plugin.ModuleId, "damage_vetoed"));
    }

    [Fact]
    public void ADeathVetoKeepsTheCharacterAliveAtOneHealth()
    {
        Start();
        var player = LocalPlayer();
        Core.Rules.GetDeathPipeline().Register(Other, _ => RuleResolution<DeathRuleDecision>.Veto());

        // 150 damage exceeds the 100 health seen in the damage test, so the hit would kill; with
        // the death vetoed the player is left at exactly 1 health.
        player.Damage(Hit(Spawn<Humanoid>(), 150f));

        Assert.Equal(1f, player.GetHealth());
        Assert.False(player.IsDead());
        Assert.Equal(1, Core.Metrics.Get(Plugin.ModuleId, "deaths_vetoed"));
    }

    [Fact]
    public void SkillGainRulesVetoOrRescaleTheGain()
    {
        Start();
        var skills = LocalPlayer().GetComponent<Skills>();
        var veto = Core.Rules.GetSkillGainPipeline().Register(Other, _ => RuleResolution<SkillGainRuleDecision>.Veto());
        skills.RaiseSkill(Skills.SkillType.Swords, 1f);
        Assert.Equal(0f, skills.GetSkillLevel(Skills.SkillType.Swords));

        veto.Dispose();
        // With the veto disposed, a rule that triples the amount turns a raise of 1 into level 3
        // (0 + 1 × 3).
        Core.Rules.GetSkillGainPipeline().Register(Other, context => RuleResolution<SkillGainRuleDecision>.Decide(new SkillGainRuleDecision(context.Amount * 3f)));
        skills.RaiseSkill(Skills.SkillType.Swords, 1f);
        Assert.Equal(3f, skills.GetSkillLevel(Skills.SkillType.Swords));
    }
}
