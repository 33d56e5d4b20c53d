/*
 * Drives blocking and dodging through the game's own entry points, then checks stamina paid,
 * events raised, HUD messages, facing and attack state against the plugin's settings and rule
 * pipelines. Most tests share Blocker, which arms a local player with a shield and fixed block
 * drains, and PressBlock, which gives the block button a fresh press. Timing comes from PluginTest
 * frames of 0.02 s. Five frames put a hit 100 ms after the press, and fifteen frames already take
 * it out of the perfect window. The last test calls the static rule helpers directly, without a
 * world.
 */
using System.Collections.Generic;
using MELNOTO.BetterCombat.Patches;
using MELNOTO.ModCore.API;
using UnityEngine;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class DefenseTests : PluginTest
{
    private static readonly ModuleId Other = new ModuleId("other");

    /// <summary>
    /// The fixed drains are 20 for a normal block and 10 for a perfect one, so every StaminaPaid
    /// result reads back as one of these drains times the configured multiplier. The attacker's
    /// 10-slash sword is the swing HitWhileDodging triggers.
    /// </summary>
    private (Player Player, Humanoid Attacker, ItemDrop.ItemData Shield) Blocker()
    {
        var player = LocalPlayer();
        player.m_blockStaminaDrain = 20f;
        player.m_perfectBlockStaminaDrain = 10f;
        var shield = Equip(player, Item(ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Swords));
        var attacker = Spawn<Humanoid>();
        Equip(attacker, Sword()).m_shared.m_damages.m_slash = 10f;
        return (player, attacker, shield);
    }

    /// <summary>The players press dodge; in the next frame the attacker's sword swings through them.</summary>
    private void HitWhileDodging(Humanoid attacker, params Player[] players)
    {
        // Dodge is pressed for every listed player before the frame runs, so the dodge has begun
        // when the swing lands. The attack is then started and triggered at once, without waiting
        // for an animation.
        foreach (var player in players) Controls(player, dodge: true);
        Frame();
        attacker.StartAttack(null, false);
        attacker.OnAttackTrigger();
    }

    /// <summary>
    /// Reads only what one BlockAttack call cost, as the drop in stamina across that call.
    /// </summary>
    private static float StaminaPaid(Player player, HitData hit, Character attacker)
    {
        var before = player.GetStamina();
        player.BlockAttack(hit, attacker);
        return before - player.GetStamina();
    }

    /// <summary>
    /// Empty controls first release the block button, so the hold that follows counts as a new
    /// press even if block was already held.
    /// </summary>
    private static void PressBlock(Player player)
    {
        Controls(player);
        Controls(player, blockHold: true);
    }

    [Fact]
    public void AMeleeHitWithinTheWindowOfANewPressIsAPerfectBlock()
    {
        // The two multipliers tell the kinds of block apart by cost: a perfect block pays 10 × 0.5
        // = 5 and a normal one pays 20 × 2 = 40.
        Start("[Defense]\nPerfectBlockStaminaMultiplier = 0.5\nBlockStaminaMultiplier = 2\n");
        var (player, attacker, _) = Blocker();
        var events = new List<CombatBlockResolvedEvent>();
        Core.Events.Subscribe<CombatBlockResolvedEvent>(Other, events.Add);

        PressBlock(player);
        // Five frames of 0.02 s put the first hit 100 ms after the press, inside the perfect
        // window.
        Frames(5);
        Assert.Equal(5f, StaminaPaid(player, Hit(attacker, 10f), attacker));
        // Ten more frames move the second hit to 300 ms, where it is only a normal block.
        Frames(10);
        Assert.Equal(40f, StaminaPaid(player, Hit(attacker, 10f), attacker));

        Assert.Equal(new[] { true, false }, events.ConvertAll(resolved => resolved.Perfect));
        // The drains still read 10 and 20 afterwards, so the multipliers act per block and are not
        // written into the player's fields.
        Assert.Equal((10f, 20f), (player.m_perfectBlockStaminaDrain, player.m_blockStaminaDrain));
    }

    [Fact]
    public void RangedHitsAreNeverPerfectAndBlockAndDurabilityRulesApply()
    {
        Start();
        var (player, attacker, shield) = Blocker();
        shield.m_shared.m_useDurability = true;
        // The rule returns a quarter of the loss the context offers. The shield ending at 99.75
        // fits a loss of 1 cut to 0.25 from a full 100.
        Core.Rules.GetDurabilityPipeline().Register(Other, context => RuleResolution<DurabilityRuleDecision>.Decide(
            new DurabilityRuleDecision(context.DurabilityLoss / 4f, true, "halved")));
        PressBlock(player);
        // Only one frame has passed, well inside the window, yet the ranged hit pays the full
        // normal drain of 20.
        Frame();
        var ranged = Hit(attacker, 10f);
        ranged.m_ranged = true;
        Assert.Equal(20f, StaminaPaid(player, ranged, attacker));
        Assert.Equal(99.75f, shield.m_durability);

        // While the veto is registered, BlockAttack reports no block. Disposing the returned
        // handle removes the rule again.
        var veto = Core.Rules.GetBlockPipeline().Register(Other, _ => RuleResolution<BlockRuleDecision>.Veto());
        Assert.False(player.BlockAttack(Hit(attacker, 10f), attacker));
        veto.Dispose();
        // Fifteen frames take the hit out of the perfect window, yet the forced decision makes it
        // pay 10, the perfect drain, instead of 20.
        Frames(15);
        Core.Rules.GetBlockPipeline().Register(Other, _ => RuleResolution<BlockRuleDecision>.Decide(
            new BlockRuleDecision(true, CombatPolicyOverride.ForceEnabled, 1f, 1f, 1f, true)));
        Assert.Equal(10f, StaminaPaid(player, Hit(attacker, 10f), attacker));
    }

    [Fact]
    public void TrainingFeedbackShowsPerfectBlocksAndDodgesToTheLocalPlayerWhenOn()
    {
        Start("[HUD]\nTrainingFeedback = true\n");
        var hud = Track(new GameObject("Hud")).AddComponent<MessageHud>();
        var (player, attacker, _) = Blocker();
        PressBlock(player);
        Frames(5);
        // Five frames of 20 ms give the 100 ms shown in the block message.
        player.BlockAttack(Hit(attacker, 10f), attacker);
        // Two players dodge the same swing, but only one dodge message appears, which is the local
        // player's.
        HitWhileDodging(attacker, player, Spawn<Player>());
        Assert.Equal(new[] { "Perfect block · 100 ms", "Perfect dodge" }, hud.m_shownMessages);

        // With the setting switched off, the same two actions add nothing, and the count stays at
        // the two from before.
        Plugin.Settings.TrainingFeedback.Value = false;
        PressBlock(player);
        Frames(5);
        player.BlockAttack(Hit(attacker, 10f), attacker);
        HitWhileDodging(attacker, player);
        Assert.Equal(2, hud.m_shownMessages.Count);
    }

    [Fact]
    public void ANewBlockPressRestartsTheTimerFacesTheAimAndHoldsOffAttacks()
    {
        Start();
        var (player, attacker, _) = Blocker();
        Equip(player, Sword());
        // The aim points along +x, so the player facing +x after twenty frames of held block shows
        // the block turned him.
        SetField(player, "m_lookDir", new Vector3(1f, 0f, 0f));
        PressBlock(player);
        Frames(20);
        Assert.Equal(new Vector3(1f, 0f, 0f), player.transform.forward);
        // Block is still held here, and StartAttack is refused while it is.
        Assert.False(player.StartAttack(null, false));

        // A second press zeroes m_blockTimer. The next hit is therefore perfect again and pays the
        // perfect drain of 10, even after the earlier 20 frames.
        PressBlock(player);
        Assert.Equal(0f, Field<float>(player, "m_blockTimer"));
        Assert.Equal(10f, StaminaPaid(player, Hit(attacker, 10f), attacker));

        // With instant facing off, a press made while aiming backward leaves the player still
        // facing +x.
        Plugin.Settings.InstantBlockFacing.Value = false;
        Frame();
        SetField(player, "m_lookDir", Vector3.back);
        PressBlock(player);
        Assert.Equal(new Vector3(1f, 0f, 0f), player.transform.forward);
        // Releasing block lets attacks start again.
        Controls(player);
        Assert.True(player.StartAttack(null, false));
    }

    [Fact]
    public void BlockCancelFollowsTheModeAndRecoveryRefusesAttacks()
    {
        // In Off mode, a block press after the trigger does not end the attack. It only ends on
        // its own within the 60 frames.
        Start("[Defense]\nBlockCancelMode = Off\n[Migration]\nDefenseDefaultsRevision = 2\n");
        var player = LocalPlayer();
        Equip(player, Sword());
        Assert.True(player.StartAttack(null, false));
        player.OnAttackTrigger();
        PressBlock(player);
        Assert.True(player.InAttack());
        Frames(60);
        Assert.False(player.InAttack());

        // In RecoveryOnly mode, a press before the trigger leaves the attack running, and a press
        // after the trigger ends it.
        Plugin.Settings.BlockCancel.Value = BlockCancelMode.RecoveryOnly;
        Controls(player);
        Frame();
        Assert.True(player.StartAttack(null, false));
        PressBlock(player);
        Assert.True(player.InAttack());
        player.OnAttackTrigger();
        PressBlock(player);
        Assert.False(player.InAttack());
        // Right after a recovery cancel a new attack is refused. The 30 frames let that pass
        // before the mode changes.
        Controls(player);
        Frame();
        Assert.False(player.StartAttack(null, false));
        Frames(30);

        // Full mode cancels even before the trigger.
        Plugin.Settings.BlockCancel.Value = BlockCancelMode.Full;
        Frame();
        Assert.True(player.StartAttack(null, false));
        PressBlock(player);
        Assert.False(player.InAttack());
    }

    [Fact]
    public void ADodgePressLeavesTheAttackAndDodgesAwayFromTheLookDirection()
    {
        Start();
        var player = LocalPlayer();
        Equip(player, Sword());
        var load = Item(ItemDrop.ItemData.ItemType.Misc, Skills.SkillType.Swords);
        // A load of weight 400 goes into the inventory, and the dodge is still expected to start.
        load.m_shared.m_weight = 400f;
        player.GetInventory().AddItem(load);
        // With the aim along +x and no move input, the dodge is expected to go the opposite way,
        // to −x, with the player facing −x.
        SetField(player, "m_lookDir", new Vector3(1f, 0f, 0f));
        Assert.True(player.StartAttack(null, false));

        Controls(player, dodge: true);
        Frame();

        // The dodge press ends, within one frame, the attack started before it.
        Assert.False(player.InAttack());
        Assert.True(player.InDodge());
        Assert.Equal(new Vector3(-1f, 0f, 0f), player.transform.forward);
    }

    [Fact]
    public void JumpWhileBlockingDodgesAndWithTheInventoryOpenOnlyAltDodgeDoes()
    {
        Start();
        var player = LocalPlayer();
        // The player is marked as staggering, and jump with block held still starts a dodge facing
        // the move direction, +z.
        player.m_staggering = true;
        Controls(player, new Vector3(0f, 0f, 2f), blockHold: true, jump: true);
        Frame();
        Assert.True(player.InDodge());
        Assert.Equal(Vector3.forward, player.transform.forward);
        // The 30 frames let that dodge finish before the next one is tried.
        Frames(30);

        // With a Hud and an InventoryGui present, a plain dodge press does nothing. The AltDodge
        // button, down for that one frame, does dodge.
        Track(new GameObject("Hud")).AddComponent<Hud>();
        Track(new GameObject("InventoryGui")).AddComponent<InventoryGui>();
        Controls(player, dodge: true);
        Frame();
        Assert.False(player.InDodge());
        ZInput.ButtonsDown.Add("AltDodge");
        Controls(player);
        Frame();
        Assert.True(player.InDodge());
    }

    [Fact]
    public void DodgeStaminaMultiplierScalesTheDodgeCost()
    {
        Start("[Defense]\nDodgeStaminaMultiplier = 0.5\n");
        var player = LocalPlayer();
        Controls(player, dodge: true);
        Frame();
        // Stamina goes from 100 to 95, so the dodge cost 5 after the 0.5 multiplier, which is a
        // base cost of 10.
        Assert.Equal(95f, player.GetStamina());
    }

    [Fact]
    public void PerfectDodgeRefundIsScaledForEachCallWithoutCompounding()
    {
        Start("[Defense]\nPerfectDodgeRefundMultiplier = 2\n");
        var (player, attacker, _) = Blocker();
        var events = new List<CombatDodgeResolvedEvent>();
        Core.Events.Subscribe<CombatDodgeResolvedEvent>(Other, events.Add);
        // The native return multiplier is set to 1 and checked again at the end, showing the
        // scaling is not left on it. Spending 50 stamina gives the refunds room below the maximum.
        player.m_perfectDodgeStaminaReturnMultiplier = 1f;
        player.UseStamina(50f);

        // Triggering the attack a second time yields two dodge events from one dodge. Ending at 80
        // from 50 fits a dodge cost of 10 and a refund of 10 × 1 × 2 = 20 for each trigger. Full
        // health shows neither swing did damage.
        HitWhileDodging(attacker, player);
        attacker.OnAttackTrigger();

        Assert.Equal((80f, 100f), (player.GetStamina(), player.GetHealth()));
        Assert.Equal(1f, player.m_perfectDodgeStaminaReturnMultiplier);
        Assert.Equal(2, events.Count);
        Assert.True(events[0].Perfect);
    }

    [Fact]
    public void BlockCancelAndDodgeRules()
    {
        // Only these cases are fixed. Off refuses even with every flag set. Full allows when the
        // fifth argument is false, but refuses when the second is false or the sixth is true.
        // RecoveryOnly needs the fifth argument true.
        Assert.False(DefenseRules.ShouldCancelIntoBlock(BlockCancelMode.Off, true, true, true, true, false));
        Assert.True(DefenseRules.ShouldCancelIntoBlock(BlockCancelMode.Full, true, true, true, false, false));
        Assert.False(DefenseRules.ShouldCancelIntoBlock(BlockCancelMode.Full, false, true, true, true, false));
        Assert.False(DefenseRules.ShouldCancelIntoBlock(BlockCancelMode.Full, true, true, true, true, true));
        Assert.False(DefenseRules.ShouldCancelIntoBlock(BlockCancelMode.RecoveryOnly, true, true, true, false, false));
        Assert.True(DefenseRules.ShouldCancelIntoBlock(BlockCancelMode.RecoveryOnly, true, true, true, true, false));

        // ResolveWorld keeps only the horizontal part of a large input and normalizes it, so (3,
        // 5, 0) becomes (1, 0, 0). A tiny input of 0.05, or none at all, gives Vector3.back in
        // both cases shown.
        Assert.Equal(new Vector3(1f, 0f, 0f), DodgeDirection.ResolveWorld(new Vector3(3f, 5f, 0f), Vector3.forward));
        Assert.Equal(Vector3.back, DodgeDirection.ResolveWorld(new Vector3(0.05f, 0f, 0f), Vector3.forward));
        Assert.Equal(Vector3.back, DodgeDirection.ResolveWorld(Vector3.zero, new Vector3(0f, 1f, 0f)));

        // The two calls differ only in the last argument, which alone flips the result here.
        Assert.True(DodgePriorityRules.IsNativeRequest(false, true, false, false, true));
        Assert.False(DodgePriorityRules.IsNativeRequest(false, true, false, false, false));
    }
}
