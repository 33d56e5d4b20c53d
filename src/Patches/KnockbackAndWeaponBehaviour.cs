/*
 * Adjusts combat physics and weapon handling through game patches that read the shared combat
 * policy. Pushback force is scaled by target kind and capped, then applied as a velocity change
 * toward a target speed along the stored push direction. Player bow shots get a progressive
 * velocity, aim elevation and gravity, and melee attacks get a wider vertical and character reach;
 * finalizers restore any attack field changed for a single call. A thrown spear tags its
 * projectile with the thrower, and SpawnOnHit passes that id through a thread-static context into
 * the dropped item's ZDO, which the pickup rules then read. Attack stamina and arrow recovery are
 * also scaled here.
 */
using BepInEx.Logging;
using System;
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

internal static class KnockbackMath
{
    internal const float NativeForceScale = 2.5f;
    internal const float NativeForceDissipation = 100f;

    /// <summary>
    /// Returns zero for any non-finite input, or for a force, multiplier, mass or limit at or below
    /// zero, which cancels the pushback. The cap is 100*limit*mass/(scale*2.5): with limit 0.5,
    /// mass 50 and no movement modifier it is 1000, so a scaled force of 1500 becomes 1000.
    /// </summary>
    internal static float ScaleAndCap(float pushForce, float targetMultiplier,
        float movementModifier, float bodyMass, float durationLimit)
    {
        if (!Finite(pushForce) || !Finite(targetMultiplier)
            || !Finite(movementModifier) || !Finite(bodyMass)
            || !Finite(durationLimit)) return 0f;
        if (pushForce <= 0f || targetMultiplier <= 0f
            || bodyMass <= 0f || durationLimit <= 0f) return 0f;

        // A modifier of -0.2 gives a scale of 0.8 and raises the cap by a quarter; -1 or below
        // gives 0 and no pushback at all.
        float movementScale = Mathf.Clamp01(1f + movementModifier);
        if (movementScale <= 0f) return 0f;

        float scaled = pushForce * targetMultiplier;
        float maximum = NativeForceDissipation * durationLimit * bodyMass /
                        (movementScale * NativeForceScale);
        return Mathf.Min(scaled, maximum);
    }

    /// <summary>
    /// Only the shortfall along the push direction is added, so a body already moving that way at
    /// targetSpeed or faster gains nothing; with target 5 and current 2 along it, 3 is added. When
    /// dampened, the whole resulting velocity is halved, not just the push.
    /// </summary>
    internal static void ApplyVelocity(ref Vector3 velocity,
        Vector3 storedPushForce, float targetSpeed, bool dampened)
    {
        if (!Finite(storedPushForce.x) || !Finite(storedPushForce.y)
            || !Finite(storedPushForce.z) || !Finite(targetSpeed)
            || storedPushForce == Vector3.zero || targetSpeed <= 0f) return;

        Vector3 direction = storedPushForce.normalized;
        float currentAlong = Vector3.Dot(direction, velocity);
        if (currentAlong < targetSpeed)
            velocity += direction * (targetSpeed - currentAlong);
        if (dampened) velocity *= 0.5f;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] {
    typeof(Vector3), typeof(float)
})]
internal static class ApplyPushbackPatch
{
    private static void Prefix(Character __instance, ref float pushForce)
    {
        if (!Plugin.Policy.Enabled || pushForce <= 0f || !__instance) return;
        Rigidbody body = __instance.GetComponent<Rigidbody>();
        // A character without a Rigidbody gets no pushback at all.
        if (!body) { pushForce = 0f; return; }
        // The player check comes first, so a player never takes the boss multiplier.
        float multiplier = __instance.IsPlayer()
            ? Plugin.Policy.PlayerKnockbackMultiplier
            : __instance.IsBoss() ? Plugin.Policy.BossKnockbackMultiplier
                                  : Plugin.Policy.EnemyKnockbackMultiplier;
        pushForce = KnockbackMath.ScaleAndCap(pushForce, multiplier,
            __instance.GetEquipmentMovementModifier(), body.mass,
            Plugin.Policy.KnockbackDurationLimit);
    }
}

[HarmonyPatch(typeof(Character), "AddPushbackForce")]
internal static class AddPushbackForcePatch
{
    private static readonly AccessTools.FieldRef<Character, Vector3> StoredPushForce =
        AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");

    /// <summary>
    /// Returning false skips the game's AddPushbackForce entirely whenever the policy is enabled.
    /// </summary>
    private static bool Prefix(Character __instance, ref Vector3 velocity)
    {
        if (!Plugin.Policy.Enabled) return true;
        KnockbackMath.ApplyVelocity(ref velocity, StoredPushForce(__instance),
            Plugin.Policy.KnockbackSpeed,
            __instance.IsSwimming() || __instance.IsFlying());
        return false;
    }
}

internal static class WeaponKinds
{
    internal static bool IsBow(Skills.SkillType skill)
    { return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows; }
    internal static bool IsDrawBow(Skills.SkillType skill)
    { return skill == Skills.SkillType.Bows; }
    internal static bool IsSpear(Skills.SkillType skill)
    { return skill == Skills.SkillType.Spears; }
}

internal static class BowTrajectoryMath
{
    /// <summary>
    /// In Progressive mode negative inputs clamp to zero before adding, e.g. 60 and a bonus of 15
    /// give 75. Other modes return the native value as it is.
    /// </summary>
    internal static float MaximumVelocity(BowTrajectoryMode mode,
        float nativeMaximum, float progressiveBonus)
    {
        if (mode != BowTrajectoryMode.Progressive) return nativeMaximum;
        return Mathf.Max(0f, nativeMaximum) + Mathf.Max(0f, progressiveBonus);
    }

    /// <summary>
    /// Modes other than Progressive ignore the progressive factor; Progressive with 0.8 and a final
    /// factor of 1.5 gives 1.2.
    /// </summary>
    internal static float GravityMultiplier(BowTrajectoryMode mode,
        float progressiveMultiplier, float finalMultiplier)
    {
        float progressive = mode == BowTrajectoryMode.Progressive
            ? Mathf.Max(0f, progressiveMultiplier) : 1f;
        return progressive * Mathf.Max(0f, finalMultiplier);
    }

    /// <summary>
    /// Raising y before normalizing tilts the aim upward: elevation 0.1 on (0,0,1) gives about
    /// (0,0.0995,0.995). A direction cancelled to near zero falls back to world forward.
    /// </summary>
    internal static Vector3 Elevate(BowTrajectoryMode mode, Vector3 direction,
        float elevation)
    {
        if (mode != BowTrajectoryMode.Progressive) return direction;
        direction.y += elevation;
        return direction.sqrMagnitude < 0.0001f
            ? Vector3.forward : direction.normalized;
    }
}

internal sealed class BowTrajectoryState
{
    internal bool Changed;
    internal float MaximumVelocity;
}

[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class ProgressiveBowVelocityPatch
{
    /// <summary>
    /// Applies only to draw bows fired by players, not crossbows. The native velocity is saved so
    /// the finalizer can put it back after this burst.
    /// </summary>
    private static void Prefix(Attack __instance, Humanoid ___m_character,
        ItemDrop.ItemData ___m_weapon, out BowTrajectoryState __state)
    {
        __state = new BowTrajectoryState();
        CombatPolicy policy = Plugin.Policy;
        if (!policy.Enabled || policy.BowTrajectory != BowTrajectoryMode.Progressive
            || !___m_character || !___m_character.IsPlayer() || ___m_weapon == null
            || !WeaponKinds.IsDrawBow(___m_weapon.m_shared.m_skillType)) return;
        __state.Changed = true;
        __state.MaximumVelocity = __instance.m_projectileVel;
        __instance.m_projectileVel = BowTrajectoryMath.MaximumVelocity(
            policy.BowTrajectory, __state.MaximumVelocity,
            policy.ProgressiveBowVelocityBonus);
    }

    /// <summary>
    /// Runs even if the burst throws, so the attack's m_projectileVel is never left raised for the
    /// next shot.
    /// </summary>
    private static Exception Finalizer(Attack __instance, BowTrajectoryState __state,
                                       Exception __exception)
    {
        if (__state != null && __state.Changed)
            __instance.m_projectileVel = __state.MaximumVelocity;
        return __exception;
    }
}

[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class ProgressiveBowAimPatch
{
    private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon,
                                ref Vector3 aimDir)
    {
        CombatPolicy policy = Plugin.Policy;
        if (!policy.Enabled || policy.BowTrajectory != BowTrajectoryMode.Progressive
            || !___m_character || !___m_character.IsPlayer() || ___m_weapon == null
            || !WeaponKinds.IsDrawBow(___m_weapon.m_shared.m_skillType)) return;
        aimDir = BowTrajectoryMath.Elevate(policy.BowTrajectory, aimDir,
            policy.ProgressiveBowAimElevation);
    }
}

/// <summary>
/// Carries the thrower's player id on a spear projectile until its drop is spawned.
/// </summary>
internal sealed class SpearProjectileOwner : MonoBehaviour
{
    internal long PlayerId;
}

internal static class SpearDropContext
{
    /// <summary>
    /// Thread-static; zero means no spear context, and no owner is written then.
    /// </summary>
    [ThreadStatic] private static long _ownerId;
    internal static long OwnerId => _ownerId;

    /// <summary>
    /// Returns the previous id so nested contexts unwind in order through Restore.
    /// </summary>
    internal static long Enter(long ownerId)
    {
        long previous = _ownerId;
        _ownerId = ownerId;
        return previous;
    }

    internal static void Restore(long previous)
    {
        _ownerId = previous;
    }
}

internal static class SpearPickupOwnership
{
    internal const string OwnerKey = "melnoto.bc.spear.owner";

    /// <summary>
    /// A drop with no recorded owner (0) stays open to everyone.
    /// </summary>
    internal static bool CanAutoPickup(long ownerId, long playerId)
    {
        return ownerId == 0L || ownerId == playerId;
    }

    internal static long GetOwner(ItemDrop drop)
    {
        if (!drop) return 0L;
        ZNetView view = drop.GetComponent<ZNetView>();
        // A missing or invalid network view reads as unowned.
        if (!view || !view.IsValid()) return 0L;
        return view.GetZDO().GetLong(OwnerKey, 0L);
    }

    internal static void SetOwner(ItemDrop drop, long ownerId)
    {
        // Zero is never stored, so drops made outside a spear context keep reading 0.
        if (!drop || ownerId == 0L) return;
        ZNetView view = drop.GetComponent<ZNetView>();
        if (view && view.IsValid())
            view.GetZDO().Set(OwnerKey, ownerId);
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackStamina")]
internal static class AttackStaminaPatch
{
    private static void Postfix(ItemDrop.ItemData ___m_weapon, ref float __result)
    {
        if (!Plugin.Policy.Enabled || ___m_weapon == null) return;
        Skills.SkillType skill = ___m_weapon.m_shared.m_skillType;
        // Spears, then bows and crossbows, then every other weapon get their own multiplier; 10
        // stamina at 0.5 costs 5, and the result never drops below zero.
        float multiplier = WeaponKinds.IsSpear(skill)
            ? Plugin.Policy.SpearStaminaMultiplier
            : (WeaponKinds.IsBow(skill)
                ? Plugin.Policy.BowStaminaMultiplier
                : Plugin.Policy.MeleeStaminaMultiplier);
        __result = Mathf.Max(0f, __result * multiplier);
    }
}

/// <summary>
/// The local player's thrown spear, per world: when he picks that spear up again with an empty right hand,
/// it goes back into the hand.
/// </summary>
internal static class SpearEquipmentRecovery
{
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    /// <summary>
    /// Only one spear is remembered; a new throw replaces it.
    /// </summary>
    private static ItemDrop.ItemData _thrownSpear;

    internal static void Remember(Player player, ItemDrop.ItemData spear)
    {
        if (ResponsiveBlock.IsLocalOwner(player)) _thrownSpear = spear;
    }

    /// <summary>
    /// The drop's item when it is the remembered spear dropped for this thrower, else null. A dropped item is
    /// a copy that shares the thrown item's shared data.
    /// </summary>
    internal static ItemDrop.ItemData Match(Player player, ItemDrop drop)
    {
        if (_thrownSpear == null || !drop || drop.m_itemData == null
            || drop.m_itemData.m_shared != _thrownSpear.m_shared || !ResponsiveBlock.IsLocalOwner(player)
            || SpearPickupOwnership.GetOwner(drop) != player.GetPlayerID()) return null;
        return drop.m_itemData;
    }

    internal static void Restore(Player player, ItemDrop.ItemData spear)
    {
        // Restores only into an empty right hand and only once the item is in the inventory; the
        // memory is cleared before the equip.
        if (spear == null || RightItem(player) != null
            || !player.GetInventory().ContainsItem(spear)) return;
        _thrownSpear = null;
        player.EquipItem(spear);
    }

    internal static void Clear() => _thrownSpear = null;
}

/// <summary>
/// Every projectile is set up here. A player's bow or crossbow shot takes the final velocity and gravity
/// multipliers after the trajectory mode; a thrown spear takes the spear multipliers and remembers its
/// thrower.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class ProjectileSetupPatch
{
    private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity,
        ItemDrop.ItemData item)
    {
        CombatPolicy policy = Plugin.Policy;
        // Non-player owners and items without shared data keep their native values.
        if (!policy.Enabled || !(owner is Player player) || item == null || item.m_shared == null) return;
        Skills.SkillType skill = item.m_shared.m_skillType;
        if (WeaponKinds.IsBow(skill))
        {
            velocity *= policy.BowVelocityMultiplier;
            // The progressive part is for draw bows only, as ProgressiveBowVelocityPatch limits its bonus.
            __instance.m_gravity *= BowTrajectoryMath.GravityMultiplier(
                WeaponKinds.IsDrawBow(skill) ? policy.BowTrajectory : BowTrajectoryMode.Native,
                policy.ProgressiveBowGravityMultiplier, policy.BowGravityMultiplier);
        }
        else if (WeaponKinds.IsSpear(skill))
        {
            velocity *= policy.SpearVelocityMultiplier;
            __instance.m_gravity *= policy.SpearGravityMultiplier;
            __instance.gameObject.AddComponent<SpearProjectileOwner>().PlayerId = player.GetPlayerID();
            SpearEquipmentRecovery.Remember(player, item);
        }
    }

    /// <summary>
    /// The shooter's own instance decides arrow recovery; SpawnOnHit then drops one of the shot's ammo where
    /// it hits.
    /// </summary>
    private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item,
        ItemDrop.ItemData ammo)
    {
        // Random.value is compared with ArrowRecoveryChance, so a chance of 0.3 sets the spawn
        // item on about three shots in ten, and 0 never does.
        if (Plugin.Policy.Enabled && ammo != null && item != null && item.m_shared != null
            && WeaponKinds.IsBow(item.m_shared.m_skillType) && owner is Player player
            && ResponsiveBlock.IsLocalOwner(player)
            && UnityEngine.Random.value < Plugin.Policy.ArrowRecoveryChance)
            __instance.m_spawnItem = ammo;
    }
}

/// <summary>Drops made while a thrown spear lands carry its thrower's id.</summary>
[HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
internal static class SpearDropContextPatch
{
    private static void Prefix(Projectile __instance, out long __state)
    {
        SpearProjectileOwner owner = __instance.GetComponent<SpearProjectileOwner>();
        // A projectile without the component enters a zero context, so its drops are never tagged
        // with an outer spear's thrower.
        __state = SpearDropContext.Enter(owner ? owner.PlayerId : 0L);
    }

    private static Exception Finalizer(long __state, Exception __exception)
    {
        SpearDropContext.Restore(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
internal static class SpearDropOwnerPatch
{
    /// <summary>
    /// Runs for every DropItem; outside a spear landing OwnerId is zero and nothing is written.
    /// </summary>
    private static void Postfix(ItemDrop __result)
        => SpearPickupOwnership.SetOwner(__result, SpearDropContext.OwnerId);
}

/// <summary>
/// Auto-pickup leaves a spear another player threw; a manual pickup (no auto-pickup delay) stays allowed.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
internal static class SpearAutoPickupPatch
{
    private static void Postfix(ItemDrop __instance, bool autoPickupDelay, ref bool __result)
    {
        Player player = Player.m_localPlayer;
        if (__result && autoPickupDelay && Plugin.Policy.Enabled && player
            && !SpearPickupOwnership.CanAutoPickup(SpearPickupOwnership.GetOwner(__instance),
                player.GetPlayerID()))
            __result = false;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class SpearPickupRecoveryPatch
{
    private static void Prefix(Humanoid __instance, GameObject go, out ItemDrop.ItemData __state)
    {
        // The match is taken before Pickup runs and carried to the postfix in __state; null means
        // no re-equip.
        __state = Plugin.Policy.Enabled && __instance is Player player && go
            ? SpearEquipmentRecovery.Match(player, go.GetComponent<ItemDrop>()) : null;
    }

    private static void Postfix(Humanoid __instance, bool __result, ItemDrop.ItemData __state)
    {
        // Only a successful pickup re-equips the spear.
        if (__result && __instance is Player player) SpearEquipmentRecovery.Restore(player, __state);
    }
}

internal sealed class MeleeTargetingState
{
    internal bool Changed;
    internal float MaxYAngle;
    internal float CharacterRadius;
}

/// <summary>
/// A player's melee attack aims up to MeleeVerticalAngle and widens the character-only trace by
/// MeleeCharacterRadiusBonus, for this attack only.
/// </summary>
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class MeleeTargetingPatch
{
    private static void Prefix(Attack __instance, Humanoid ___m_character,
        out MeleeTargetingState __state)
    {
        // Non-player attackers keep an unchanged state, so the finalizer restores nothing.
        __state = new MeleeTargetingState();
        CombatPolicy policy = Plugin.Policy;
        if (!policy.Enabled || !___m_character || !___m_character.IsPlayer()) return;
        __state.Changed = true;
        __state.MaxYAngle = __instance.m_maxYAngle;
        __state.CharacterRadius = __instance.m_attackRayWidthCharExtra;
        // The vertical angle is replaced outright, while the radius bonus is added to the attack's
        // own value.
        __instance.m_maxYAngle = policy.MeleeVerticalAngle;
        __instance.m_attackRayWidthCharExtra += policy.MeleeCharacterRadiusBonus;
    }

    /// <summary>
    /// A finalizer, so the attack's own values return even if the attack throws.
    /// </summary>
    private static Exception Finalizer(Attack __instance, MeleeTargetingState __state,
                                       Exception __exception)
    {
        if (__state != null && __state.Changed)
        {
            __instance.m_maxYAngle = __state.MaxYAngle;
            __instance.m_attackRayWidthCharExtra = __state.CharacterRadius;
        }
        return __exception;
    }
}
