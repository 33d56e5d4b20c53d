/*
 * Exercises the plugin's offense changes: pushback scaling, stamina cost per weapon kind,
 * projectile speed and gravity, ammo recovery, spear return, melee reach, the bow-draw cancel
 * hotkey and bow zoom. The final test calls the static math and latch helpers directly. Ranged
 * builds its weapons on a far-away projectile prefab with gravity 5, so each speed and gravity
 * assertion reads as the weapon's velocity and 5 scaled by the active settings. Shots come from
 * Fire or DrawAndLoose, and Land calls the projectile's private OnHit to place drops at an exact
 * point.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MELNOTO.BetterCombat.Patches;
using UnityEngine;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class OffenseTests : PluginTest
{
    /// <summary>
    /// Puts prefabs far from the spawned players, which all stand within ten units of the origin in
    /// these tests.
    /// </summary>
    private static readonly Vector3 FarAway = new Vector3(1000f, 0f, 0f);

    /// <summary>A prefab with a network view, kept away from every player's auto-pickup.</summary>
    private T Prefab<T>() where T : Component, new()
    {
        var prefab = Track(new GameObject(typeof(T).Name));
        prefab.transform.position = FarAway;
        prefab.AddComponent<ZNetView>();
        return prefab.AddComponent<T>();
    }

    private ItemDrop.ItemData Ranged(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float velocity, bool draw = false)
    {
        var projectile = Prefab<Projectile>();
        projectile.m_gravity = 5f;
        // Only spears both consume the item and respawn it on hit. Bow and crossbow shots have
        // neither flag set.
        projectile.m_respawnItemOnHit = skill == Skills.SkillType.Spears;
        // A minimum draw of 1 s is completed by the 60 frames of 0.02 s (1.2 s) that DrawAndLoose
        // holds.
        var item = Item(type, skill, new Attack { m_attackType = Attack.AttackType.Projectile, m_projectileVel = velocity,
            m_attackProjectile = projectile.gameObject, m_bowDraw = draw, m_drawDurationMin = 1f, m_drawAnimationState = "bow_aim",
            m_consumeItem = skill == Skills.SkillType.Spears });
        item.m_dropPrefab = Prefab<ItemDrop>().gameObject;
        return item;
    }

    /// <summary>
    /// Takes the last Projectile that FindObjectsOfType returns, which these tests use as the shot
    /// just fired.
    /// </summary>
    private static Projectile Newest() => UnityEngine.Object.FindObjectsOfType<Projectile>().Last();

    private static Projectile Fire(Player player)
    {
        Assert.True(player.StartAttack(null, false));
        player.OnAttackTrigger();
        return Newest();
    }

    private Projectile DrawAndLoose(Player player)
    {
        // Attack is held for 60 frames to pass the 1 s minimum, empty controls release it, and the
        // trigger then looses the shot.
        Controls(player, attackHold: true);
        Frames(60);
        Controls(player);
        Frame();
        player.OnAttackTrigger();
        return Newest();
    }

    private static ItemDrop[] Land(Projectile projectile, Vector3 point)
    {
        // OnHit is private, so it is invoked by reflection with no collider at the given point.
        // Drops are matched by exact position, which is why each landing uses its own point.
        AccessTools.Method(typeof(Projectile), "OnHit").Invoke(projectile, new object[] { null, point, false, Vector3.zero });
        return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(drop => drop.transform.position == point).ToArray();
    }

    private static float Speed(Projectile projectile) => Field<Vector3>(projectile, "m_vel").magnitude;

    [Fact]
    public void PushIsScaledPerTargetCappedAndAppliedAtKnockbackSpeed()
    {
        Start();
        var player = LocalPlayer();
        var enemy = Spawn<Humanoid>();

        player.Damage(new HitData { m_pushForce = 30f, m_dir = new Vector3(2f, 0f, 0f) });
        enemy.ApplyPushback(new Vector3(2f, 0f, 0f), 10f);

        // The player's push of 30 is stored as 25, and the enemy's push of 10 as 16.25. Both are
        // compared to three decimal places.
        Assert.Equal(25f, Field<Vector3>(player, "m_pushForce").magnitude, 3);
        Assert.Equal(16.25f, Field<Vector3>(enemy, "m_pushForce").magnitude, 3);
        // One 0.05 s frame moves the player 0.4 along x, which is 8 units per second. Five more
        // frames while swimming add only 0.8 in 0.25 s.
        Frame(0.05f);
        Assert.Equal(0.4f, player.transform.position.x, 3);
        player.m_swimming = true;
        for (var frame = 0; frame < 5; frame++) Frame(0.05f);
        Assert.Equal(1.2f, player.transform.position.x, 3);
    }

    [Fact]
    public void EachWeaponKindPaysItsOwnStaminaMultiplier()
    {
        Start("[Offense]\nBowStaminaMultiplier = 0.5\nSpearStaminaMultiplier = 2\n");
        // Each weapon gets a fresh player at 100 stamina. The sword's 20 is unscaled; the bow's 20
        // × 0.5 = 10 and the spear's 20 × 2 = 40 fit the same base cost of 20.
        foreach (var (weapon, paid) in new[] { (Ranged(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 50f), 10f),
            (Ranged(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, 20f), 40f), (Sword(), 20f) })
        {
            var player = Spawn<Player>();
            Equip(player, weapon);
            Assert.True(player.StartAttack(null, false));
            Assert.Equal(100f - paid, player.GetStamina());
        }
    }

    [Fact]
    public void ProgressiveDrawBowShotsFlyFasterAndFallHarderWhileNativeLeavesThem()
    {
        Start();
        var player = LocalPlayer();
        var bow = Equip(player, Ranged(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 50f, draw: true));

        // In progressive mode a full draw raises speed from 50 to 60 and gravity from 5 to 13.75.
        // The bow's own velocity stays 50, so the change is made on the shot only.
        var shot = DrawAndLoose(player);
        Assert.Equal((60f, 13.75f), (Speed(shot), shot.m_gravity));
        Assert.Equal(50f, bow.m_shared.m_attack.m_projectileVel);

        // Native mode leaves the shot at the weapon's 50 and the prefab's gravity of 5.
        Plugin.Settings.BowTrajectory.Value = BowTrajectoryMode.Native;
        shot = DrawAndLoose(player);
        Assert.Equal((50f, 5f), (Speed(shot), shot.m_gravity));
    }

    [Fact]
    public void FinalBowAndSpearMultipliersScaleTheirShots()
    {
        Start("[Projectiles]\nBowVelocityMultiplier = 2\nBowGravityMultiplier = 0.5\nSpearVelocityMultiplier = 2\nSpearGravityMultiplier = 3\n");
        var player = LocalPlayer();
        // A bow-type weapon with the crossbows skill takes the bow multipliers: 40 × 2 = 80 and
        // gravity 5 × 0.5 = 2.5.
        Equip(player, Ranged(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, 40f));
        var bolt = Fire(player);
        Assert.Equal((80f, 2.5f), (Speed(bolt), bolt.m_gravity));
        // The 60 frames let the bolt's attack end before the spear is equipped.
        Frames(60);

        Equip(player, Ranged(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, 20f));
        // The spear gets 20 × 2 = 40 and gravity 5 × 3 = 15.
        var spear = Fire(player);
        Assert.Equal((40f, 15f), (Speed(spear), spear.m_gravity));
    }

    [Fact]
    public void ArrowRecoveryChanceLeavesOneArrowWhereTheShotHits()
    {
        Start("[Projectiles]\nArrowRecoveryChance = 1\n");
        var player = LocalPlayer();
        var crossbow = Equip(player, Ranged(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, 40f));
        crossbow.m_shared.m_ammoType = "bolt";
        var bolts = Item(ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Crossbows);
        bolts.m_stack = 20;
        bolts.m_dropPrefab = crossbow.m_dropPrefab;
        Equip(player, bolts);

        // With a chance of 1, the hit leaves exactly one bolt: a stack of 1 sharing the ammo's
        // data. The equipped stack falls from 20 to 19.
        var drop = Assert.Single(Land(Fire(player), new Vector3(5f, 0f, 0f)));
        Assert.Equal((1, bolts.m_shared, 19), (drop.m_itemData.m_stack, drop.m_itemData.m_shared, bolts.m_stack));

        // A chance of 0 leaves nothing at the second point. The 60 frames first let the previous
        // attack end.
        Plugin.Settings.ArrowRecoveryChance.Value = 0f;
        Frames(60);
        Assert.Empty(Land(Fire(player), new Vector3(6f, 0f, 0f)));
    }

    [Fact]
    public void AThrownSpearGoesBackOnlyToItsThrowerAndIntoHisEmptyHand()
    {
        Start();
        var thrower = LocalPlayer();
        var other = Spawn<Player>(new Vector3(10f, 0f, 0f));
        var spear = Equip(thrower, Ranged(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, 20f));
        // Throwing empties the thrower's hand and tags the projectile with his player id.
        var shot = Fire(thrower);
        Assert.Null(thrower.GetCurrentWeapon());
        Assert.Equal(thrower.GetPlayerID(), shot.GetComponent<SpearProjectileOwner>().PlayerId);

        // The spear lands on the other player's position, and the drop keeps the thrower's id as
        // owner.
        var drop = Assert.Single(Land(shot, other.transform.position));
        Assert.Equal(thrower.GetPlayerID(), SpearPickupOwnership.GetOwner(drop));
        // With the other player local and standing on it for 40 frames, the drop survives and
        // still reports it can be picked up.
        Player.m_localPlayer = other;
        Frames(40);
        Assert.True(drop);
        Assert.True(drop.CanPickup(false));

        // Once the thrower is local and stands there, one frame removes the drop. A spear with the
        // same shared data goes into his empty hand and his inventory.
        Player.m_localPlayer = thrower;
        thrower.transform.position = other.transform.position;
        Frame();
        Assert.False(drop);
        Assert.Same(spear.m_shared, thrower.GetCurrentWeapon().m_shared);
        Assert.True(thrower.GetInventory().ContainsItem(thrower.GetCurrentWeapon()));
    }

    [Fact]
    public void APlayersMeleeAttackAimsHigherAndReachesFurtherForThatAttackOnly()
    {
        Start();
        var player = LocalPlayer();
        // The target is about 52° above level and about 1.64 from the origin. That is beyond the
        // sword's 20° and 1.6, yet the hit lands and takes 10 health.
        var target = Spawn<Humanoid>(new Vector3(1f, 1.3f, 0f));
        var sword = Sword();
        sword.m_shared.m_attack.m_attackRange = 1.6f;
        sword.m_shared.m_attack.m_maxYAngle = 20f;
        sword.m_shared.m_damages.m_slash = 10f;
        Equip(player, sword);

        Assert.True(player.StartAttack(null, false));
        // The attack object is read before the trigger. Afterwards its angle is back at 20 and its
        // extra ray width at 0, so the widening lasts for that attack only.
        var attack = Field<Attack>(player, "m_currentAttack");
        player.OnAttackTrigger();

        Assert.Equal(90f, target.GetHealth());
        Assert.Equal((20f, 0f), (attack.m_maxYAngle, attack.m_attackRayWidthCharExtra));
    }

    [Fact]
    public void TheHotkeyCancelsADrawSwallowsItsInteractionAndTheHeldAttack()
    {
        Start("[Archery]\nBowDrawCancelHotkey = Q\n");
        var player = LocalPlayer();
        Equip(player, Ranged(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 50f, draw: true));
        var loot = Prefab<ItemDrop>();
        loot.m_itemData = Sword();
        Controls(player, attackHold: true);
        // Frame clears keys after each frame, so E is down only during the first of these ten
        // frames.
        Input.KeysDown.Add(KeyCode.E);
        Frames(10);
        Assert.True(player.IsDrawingBow());

        // Q cancels on the next frame. The Interact call that follows is swallowed, so the loot is
        // still there, and the draw stays cancelled while attack remains held.
        Input.KeysDown.Add(KeyCode.Q);
        Frame();
        player.Interact(loot.gameObject, false, false);
        Assert.False(player.IsDrawingBow());
        Assert.True(loot);
        Controls(player, attackHold: true);
        Frames(10);
        Assert.False(player.IsDrawingBow());
        // Releasing attack and holding it again starts a new draw.
        Controls(player);
        Frame();
        Controls(player, attackHold: true);
        Frames(10);
        Assert.True(player.IsDrawingBow());

        // With no hotkey set, Q no longer cancels.
        Plugin.Settings.BowDrawCancelHotkey.Value = new KeyboardShortcut(KeyCode.None);
        Input.KeysDown.Add(KeyCode.Q);
        Frame();
        Assert.True(player.IsDrawingBow());
    }

    [Fact]
    public void BowZoomMovesTheFieldOfViewWhileDrawingOrEquipped()
    {
        Start("[Camera]\nBowZoom = Off\n");
        var view = Track(new GameObject("Main Camera"));
        var camera = view.AddComponent<Camera>();
        view.AddComponent<GameCamera>();
        var player = LocalPlayer();
        Equip(player, Ranged(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 50f, draw: true));
        Controls(player, attackHold: true);
        Frames(5);
        // With zoom off, a held draw leaves the field of view at 65.
        Assert.Equal(65f, camera.fieldOfView);

        Plugin.Settings.BowZoom.Value = BowZoomMode.WhileDrawing;
        var seen = new float[4];
        // While drawing, the view narrows on each of four frames and stays above 40, so it moves
        // in steps rather than jumping.
        for (var frame = 0; frame < 4; frame++) { Frame(); seen[frame] = camera.fieldOfView; }
        Assert.True(seen.Zip(seen.Skip(1), (before, after) => after < before).All(smaller => smaller) && seen[3] > 40f);
        // Releasing the draw widens the view again within two frames.
        Controls(player);
        Frames(2);
        Assert.True(camera.fieldOfView > seen[3]);

        // WhileEquipped narrows the view with the bow only held and no draw.
        Plugin.Settings.BowZoom.Value = BowZoomMode.WhileEquipped;
        var released = camera.fieldOfView;
        Frame();
        Assert.True(camera.fieldOfView < released);
    }

    [Fact]
    public void KnockbackLatchAndTrajectoryRules()
    {
        // ScaleAndCap returns 0 for a NaN first argument and for a negative third argument. With
        // the other inputs shown, 30 becomes 20 or 15.
        Assert.Equal(0f, KnockbackMath.ScaleAndCap(float.NaN, 1f, 0f, 1f, 1f));
        Assert.Equal(0f, KnockbackMath.ScaleAndCap(10f, 1f, -1f, 1f, 1f));
        Assert.Equal(20f, KnockbackMath.ScaleAndCap(30f, 1f, 0f, 1f, 0.5f));
        Assert.Equal(15f, KnockbackMath.ScaleAndCap(30f, 0.5f, 0.5f, 1f, 0.5f));
        var fast = new Vector3(12f, 0f, 0f);
        // A velocity of 12 along x stays untouched when a push of 5 is applied in the same
        // direction.
        KnockbackMath.ApplyVelocity(ref fast, new Vector3(1f, 0f, 0f), 5f, false);
        Assert.Equal(new Vector3(12f, 0f, 0f), fast);

        // An unarmed latch suppresses nothing. Once armed, it suppresses while the second argument
        // is true, and returns false for the following calls where that argument is false.
        var latch = new BowDrawCancelLatch();
        Assert.False(latch.ShouldSuppress(true, true));
        latch.Arm();
        Assert.True(latch.ShouldSuppress(false, true));
        Assert.False(latch.ShouldSuppress(false, false));
        Assert.False(latch.ShouldSuppress(true, false));

        // In progressive mode the gravity multiplier is 0.8 × 1.5 = 1.2. Native mode returns the
        // second value unchanged. Elevate maps (0, −0.1, 0) with 0.1 to Vector3.forward.
        Assert.Equal(1.2f, BowTrajectoryMath.GravityMultiplier(BowTrajectoryMode.Progressive, 0.8f, 1.5f), 4);
        Assert.Equal(1.5f, BowTrajectoryMath.GravityMultiplier(BowTrajectoryMode.Native, 0.8f, 1.5f));
        Assert.Equal(Vector3.forward, BowTrajectoryMath.Elevate(BowTrajectoryMode.Progressive, new Vector3(0f, -0.1f, 0f), 0.1f));
    }
}
