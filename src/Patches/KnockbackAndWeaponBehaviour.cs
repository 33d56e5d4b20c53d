using BepInEx.Logging;
using System;
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

internal static class KnockbackMath
{
    /// <summary>
    /// The cap in ScaleAndCap is derived from these two values.
    /// </summary>
    internal const float NativeForceScale = 2.5f;
    internal const float NativeForceDissipation = 100f;

    internal static float ScaleAndCap(float pushForce, float targetMultiplier,
        float movementModifier, float bodyMass, float durationLimit)
    {
        // Any non-finite or non-positive input yields 0, meaning no push.
        if (!Finite(pushForce) || !Finite(targetMultiplier)
            || !Finite(movementModifier) || !Finite(bodyMass)
            || !Finite(durationLimit)) return 0f;
        if (pushForce <= 0f || targetMultiplier <= 0f
            || bodyMass <= 0f || durationLimit <= 0f) return 0f;

        // A modifier of -1 or lower gives scale 0 and no push. Positive modifiers clamp to 1.
        float movementScale = Mathf.Clamp01(1f + movementModifier);
        if (movementScale <= 0f) return 0f;

        float scaled = pushForce * targetMultiplier;
        // Example: dissipation 100, duration limit 0.5, mass 1, scale 1 gives 100*0.5*1/(1*2.5) =
        // 20. A scaled push of 30 is cut to 20.
        float maximum = NativeForceDissipation * durationLimit * bodyMass /
                        (movementScale * NativeForceScale);
        return Mathf.Min(scaled, maximum);
    }

    /// <summary>
    /// Only tops velocity up to targetSpeed along the push direction and never slows movement
    /// already faster that way. Example: target 5, current 3 along it, so 2 is added.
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
        // The halving applies to the whole velocity, not just the added push.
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
        // With the policy off or a non-positive force, the native value is kept.
        if (!Plugin.Policy.Enabled || pushForce <= 0f || !__instance) return;
        Rigidbody body = __instance.GetComponent<Rigidbody>();
        // Without a rigidbody there is no mass for the cap, so the push is dropped.
        if (!body) { pushForce = 0f; return; }
        // The player check comes first, so a player is never scaled as a boss.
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

    private static bool Prefix(Character __instance, ref Vector3 velocity)
    {
        if (!Plugin.Policy.Enabled) return true;
        KnockbackMath.ApplyVelocity(ref velocity, StoredPushForce(__instance),
            Plugin.Policy.KnockbackSpeed,
            __instance.IsSwimming() || __instance.IsFlying());
        // Returning false skips the native method entirely while the policy is enabled.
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
    internal static float MaximumVelocity(BowTrajectoryMode mode,
        float nativeMaximum, float progressiveBonus)
    {
        // Only Progressive changes velocity. Other modes return the native maximum untouched,
        // negative values included.
        if (mode != BowTrajectoryMode.Progressive) return nativeMaximum;
        return Mathf.Max(0f, nativeMaximum) + Mathf.Max(0f, progressiveBonus);
    }

    internal static float GravityMultiplier(BowTrajectoryMode mode,
        float progressiveMultiplier, float finalMultiplier)
    {
        // Non-progressive modes still apply the final multiplier. Example: progressive 0.8 and
        // final 1.5 give 1.2.
        float progressive = mode == BowTrajectoryMode.Progressive
            ? Mathf.Max(0f, progressiveMultiplier) : 1f;
        return progressive * Mathf.Max(0f, finalMultiplier);
    }

    internal static Vector3 Elevate(BowTrajectoryMode mode, Vector3 direction,
        float elevation)
    {
        if (mode != BowTrajectoryMode.Progressive) return direction;
        direction.y += elevation;
        // If the elevation cancels the direction to near zero, forward is used instead of
        // normalizing a zero vector.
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
    private static void Prefix(Attack __instance, Humanoid ___m_character,
        ItemDrop.ItemData ___m_weapon, out BowTrajectoryState __state)
    {
        __state = new BowTrajectoryState();
        CombatPolicy policy = Plugin.Policy;
        if (!policy.Enabled || policy.BowTrajectory != BowTrajectoryMode.Progressive
            || !___m_character || !___m_character.IsPlayer() || ___m_weapon == null
            || !WeaponKinds.IsDrawBow(___m_weapon.m_shared.m_skillType)) return;
        __state.Changed = true;
        // Stores the native velocity so the finalizer can put it back after the burst, keeping the
        // bonus from stacking on each shot.
        __state.MaximumVelocity = __instance.m_projectileVel;
        __instance.m_projectileVel = BowTrajectoryMath.MaximumVelocity(
            policy.BowTrajectory, __state.MaximumVelocity,
            policy.ProgressiveBowVelocityBonus);
    }

    /// <summary>
    /// A finalizer, so the velocity is restored even if the burst throws.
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

internal sealed class SpearProjectileOwner : MonoBehaviour
{
    internal long PlayerId;
}

internal static class SpearDropContext
{
    /// <summary>
    /// Thread-static ambient owner, read while a spear drop is created on the same thread.
    /// </summary>
    [ThreadStatic] private static long _ownerId;
    internal static long OwnerId => _ownerId;

    /// <summary>
    /// Returns the previous owner so nested scopes can put it back with Restore.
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

    internal static bool CanAutoPickup(long ownerId, long playerId)
    {
        // Owner 0 means unowned, so any player may pick the drop up.
        return ownerId == 0L || ownerId == playerId;
    }

    internal static long GetOwner(ItemDrop drop)
    {
        if (!drop) return 0L;
        ZNetView view = drop.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return 0L;
        return view.GetZDO().GetLong(OwnerKey, 0L);
    }

    internal static void SetOwner(ItemDrop drop, long ownerId)
    {
        // Zero is never written because a missing key already reads as 0.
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
        float multiplier = WeaponKinds.IsSpear(skill)
            ? Plugin.Policy.SpearStaminaMultiplier
            : (WeaponKinds.IsBow(skill)
                ? Plugin.Policy.BowStaminaMultiplier
                : Plugin.Policy.MeleeStaminaMultiplier);
        // Clamped so a negative multiplier cannot turn the cost negative.
        __result = Mathf.Max(0f, __result * multiplier);
    }
}
