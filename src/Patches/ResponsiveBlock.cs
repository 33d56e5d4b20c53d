/*
 * Makes blocking respond at once for the local player and lets a block press cancel an attack in
 * progress. After SetControls, ApplyInput reads the raw blocking flag and sets the internal,
 * networked and animator blocking state. It starts the block timer on a new press, and when
 * DefenseRules allows it, aborts the current attack, clears queued attacks, crossfades to a guard
 * animation and opens a recovery window sized from the remaining attack animation. Attacks are
 * tracked in two sets: committed once their hit trigger fires, and cancelled once aborted here.
 * Both are dropped when the attack stops. Patches on InAttack and StartAttack then report a
 * cancelled attack as over and refuse new attacks while blocking or recovering.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches
{
    static class ResponsiveBlock
    {
        /// <summary>
        /// Used when the animator is unavailable, no layer is attacking, or the timing values are
        /// unusable or implausible.
        /// </summary>
        private const float FallbackRecoverySeconds = 0.5f;
        /// <summary>
        /// Any computed remaining time above this is treated as invalid and replaced by the
        /// fallback.
        /// </summary>
        private const float MaximumRecoverySeconds = 4f;
        /// <summary>
        /// Limits the implausible-timing warning to once until Clear runs.
        /// </summary>
        static bool ReportedInvalidRecovery;

        static readonly AccessTools.FieldRef<Character, bool> RawBlocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        static readonly AccessTools.FieldRef<Humanoid, bool> InternalBlocking =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_internalBlockingState");
        static readonly AccessTools.FieldRef<Character, Animator> PlayerAnimator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        static readonly int EquipmentState = Animator.StringToHash("statei");
        static readonly int AttackTag = Animator.StringToHash("attack");
        static readonly int UpperBodyNone = Animator.StringToHash("upperbody.None");
        /// <summary>
        /// Indexed by the animator's integer equipment parameter in EnterGuardAnimation, so entry
        /// order matters and duplicates are deliberate positions.
        /// </summary>
        static readonly int[] GuardStates = CreateGuardStates();
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        static readonly AccessTools.FieldRef<Attack, bool> AttackAborted =
            AccessTools.FieldRefAccess<Attack, bool>("m_abortAttack");
        static readonly AccessTools.FieldRef<Player, float> QueuedPrimary =
            AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
        static readonly AccessTools.FieldRef<Player, float> QueuedSecondary =
            AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
        /// <summary>
        /// Attacks whose hit trigger has fired. RecoveryOnly mode cancels only these.
        /// </summary>
        static readonly HashSet<Attack> CommittedAttacks = new HashSet<Attack>();
        /// <summary>
        /// Attacks aborted by ApplyInput. IsCancelling uses this set to hide them from InAttack.
        /// </summary>
        static readonly HashSet<Attack> CancelledAttacks = new HashSet<Attack>();
        /// <summary>
        /// Only one player's recovery window is kept; AttackRecoveryUntil is a deadline in
        /// Time.time seconds.
        /// </summary>
        static Player RecoveryPlayer;
        static float AttackRecoveryUntil;

        internal static bool IsRawBlocking(Player player) =>
            player && RawBlocking(player);
        internal static void SetRawBlocking(Player player, bool value)
        {
            if (player) RawBlocking(player) = value;
        }
        internal static bool IsLocalOwner(Player player)
        {
            if (!player || player != Player.m_localPlayer) return false;
            var nview = player.GetComponent<ZNetView>();
            // The local player with no valid network view still counts as the owner.
            return !nview || !nview.IsValid() || nview.IsOwner();
        }
        internal static bool CanBeginBlock(Player player) =>
            player && !player.IsDead() && !player.InDodge() && !player.InPlaceMode() &&
            !player.IsEncumbered() && !player.InMinorAction() && !player.IsStaggering();

        internal static void ApplyInput(Player player, bool wasBlocking)
        {
            if (!Plugin.Policy.Enabled || !IsLocalOwner(player)) return;
            bool blocking = IsRawBlocking(player);
            if (!blocking)
            {
                // Releasing block sets the timer to -1, which BlockAttackPatch never treats as a
                // perfect block.
                BlockTimer(player) = -1f;
                SetBlockPresentation(player, false);
                return;
            }
            // Block is held but cannot begin, so presentation is turned off while the raw flag is
            // left alone.
            if (!CanBeginBlock(player))
            {
                SetBlockPresentation(player, false);
                return;
            }
            bool inAttack = player.InAttack();
            var attack = inAttack ? CurrentAttack(player) : null;
            // A press counts as new when the raw flag was false before SetControls ran.
            bool newPress = !wasBlocking;
            bool committed = attack != null && CommittedAttacks.Contains(attack);
            bool protectedAttack = attack != null && HarvestRules.MustPreserveAttack(attack);
            bool cancelAttack = attack != null && DefenseRules.ShouldCancelIntoBlock(
                Plugin.Policy.BlockCancel, newPress, blocking, inAttack,
                committed, protectedAttack);
            // Attacking without permission to cancel shows no block, so the attack plays on.
            if (inAttack && !cancelAttack)
            {
                SetBlockPresentation(player, false);
                return;
            }
            // The timer restarts at 0 only on a new press, so the perfect-block window counts from
            // the press, not from each frame held.
            if (newPress) BlockTimer(player) = 0f;
            if (Plugin.Policy.InstantBlockFacing) player.FaceLookDirection();
            SetBlockPresentation(player, true);

            if (!cancelAttack) return;
            // Switching players discards the old deadline. The same player keeps the later
            // deadline, for example an old 10.3 against a new 10.0 + 0.2 keeps 10.3.
            if (RecoveryPlayer != player) AttackRecoveryUntil = 0f;
            RecoveryPlayer = player;
            AttackRecoveryUntil = Mathf.Max(
                AttackRecoveryUntil, Time.time + RemainingAttackTime(player));
            attack.Abort();
            CancelledAttacks.Add(attack);
            // Queued follow-up attacks are zeroed so nothing fires after the abort.
            QueuedPrimary(player) = 0f;
            QueuedSecondary(player) = 0f;
            var zAnim = player.GetZAnim();
            if (zAnim != null) zAnim.SetTrigger("attack_abort");
            EnterGuardAnimation(player);
            Plugin.Core?.Metrics.Increment(Plugin.ModuleId, "attacks_cancelled_into_block", 1);
        }

        /// <summary>
        /// The "Base Layer." prefix makes each hash a full-path state hash, as used with HasState
        /// and CrossFadeInFixedTime on layer 0.
        /// </summary>
        static int[] CreateGuardStates()
        {
            string[] names = {
                "Unarmed Blocking", "One handed Blocking", "Two handed blocking",
                "Bow blocking", "Shield blocking", "One handed Blocking",
                "Shield blocking", "Atgeir Blocking", "Battleaxe Blocking",
                "Fishing blocking (pull)", "Crossbow Blocking", "Dual Wield Blocking",
                "Staff Blocking", "Two handed blocking", "One handed Blocking",
                "Dual Wield Blocking",
            };
            var hashes = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
                hashes[i] = Animator.StringToHash("Base Layer." + names[i]);
            return hashes;
        }

        /// <summary>
        /// Takes the largest remaining time across layers whose current state, or next state during
        /// a transition, is tagged attack.
        /// </summary>
        static float RemainingAttackTime(Player player)
        {
            var animator = PlayerAnimator(player);
            if (!animator || !animator.isActiveAndEnabled) return FallbackRecoverySeconds;
            float remaining = -1f;
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                var state = animator.IsInTransition(layer)
                    ? animator.GetNextAnimatorStateInfo(layer)
                    : animator.GetCurrentAnimatorStateInfo(layer);
                remaining = Mathf.Max(
                    remaining, RemainingStateTime(state, animator.speed));
            }
            return remaining >= 0f ? remaining : FallbackRecoverySeconds;
        }

        static float RemainingStateTime(AnimatorStateInfo state, float animatorSpeed)
        {
            // -1 marks a non-attack layer, which the caller's Max ignores.
            if (state.tagHash != AttackTag) return -1f;
            float speed = state.speed * state.speedMultiplier * animatorSpeed;
            if (float.IsNaN(state.normalizedTime) || float.IsInfinity(state.normalizedTime) ||
                float.IsNaN(state.length) || float.IsInfinity(state.length) ||
                state.length <= 0f || float.IsNaN(speed) ||
                float.IsInfinity(speed) || speed <= 0f) return FallbackRecoverySeconds;
            // Remaining time is (1 - progress) × length / speed. For example, progress 0.4, length
            // 1.5 s and speed 1.5 give 0.6 × 1.5 / 1.5 = 0.6 s; progress past 1 gives 0.
            float remaining = Mathf.Max(0f, 1f - Mathf.Max(0f, state.normalizedTime)) *
                              state.length / speed;
            if (remaining <= MaximumRecoverySeconds) return remaining;
            if (!ReportedInvalidRecovery)
            {
                ReportedInvalidRecovery = true;
                Plugin.Log?.LogWarning(
                    "Attack recovery timing exceeded " + MaximumRecoverySeconds +
                    "s; using " + FallbackRecoverySeconds + "s. state=" +
                    state.fullPathHash + ", progress=" + state.normalizedTime +
                    ", length=" + state.length + ", speed=" + state.speed +
                    ", multiplier=" + state.speedMultiplier + ", animatorSpeed=" +
                    animatorSpeed + ", remaining=" + remaining);
            }
            return FallbackRecoverySeconds;
        }

        /// <summary>
        /// The method returns true only inside an active window. It clears the window once it
        /// expires, on policy off, death, teleport or a different player. A non-owner returns false
        /// without clearing.
        /// </summary>
        internal static bool SuppressAttackDuringRecovery(Player player)
        {
            if (!IsLocalOwner(player)) return false;
            if (!Plugin.Policy.Enabled || RecoveryPlayer != player ||
                player.IsDead() || player.IsTeleporting() ||
                Time.time >= AttackRecoveryUntil)
            {
                RecoveryPlayer = null;
                AttackRecoveryUntil = 0f;
                return false;
            }
            return true;
        }

        static void EnterGuardAnimation(Player player)
        {
            var animator = PlayerAnimator(player);
            if (!animator || !animator.isActiveAndEnabled) return;
            // Guard states are only looked up when layer 0 is named Base Layer.
            if (animator.GetLayerIndex("Base Layer") != 0) return;
            int equipment = animator.GetInteger(EquipmentState);
            // An out-of-range equipment index or a missing state leaves the animation unchanged.
            if (equipment < 0 || equipment >= GuardStates.Length ||
                !animator.HasState(0, GuardStates[equipment])) return;
            animator.CrossFadeInFixedTime(GuardStates[equipment], 0.07f, 0);
            // If layer 1 is upperbody and is in, or heading into, an attack-tagged state, it is
            // also faded to upperbody.None.
            if (animator.layerCount > 1 &&
                animator.GetLayerIndex("upperbody") == 1 &&
                animator.HasState(1, UpperBodyNone))
            {
                int tag = animator.IsInTransition(1)
                    ? animator.GetNextAnimatorStateInfo(1).tagHash
                    : animator.GetCurrentAnimatorStateInfo(1).tagHash;
                if (tag == AttackTag)
                    animator.CrossFadeInFixedTime(UpperBodyNone, 0.07f, 1);
            }
        }

        static void SetBlockPresentation(Player player, bool blocking)
        {
            // The internal flag and animator bool are always set. The networked value is written
            // only when this instance owns the view.
            InternalBlocking(player) = blocking;
            var nview = player.GetComponent<ZNetView>();
            if (nview && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set(ZDOVars.s_isBlockingHash, blocking);
            var zAnim = player.GetZAnim();
            if (zAnim != null) zAnim.SetBool("blocking", blocking);
        }

        /// <summary>
        /// True only while block is held and the current attack is one this class aborted and still
        /// flagged as aborted.
        /// </summary>
        internal static bool IsCancelling(Player player) =>
            Plugin.Policy.Enabled && Plugin.Policy.BlockCancel != BlockCancelMode.Off &&
            IsLocalOwner(player) && IsRawBlocking(player) &&
            CurrentAttack(player) is Attack attack && CancelledAttacks.Contains(attack) &&
            AttackAborted(attack);

        /// <summary>
        /// Any held block that could begin refuses StartAttack, whatever the attack state.
        /// </summary>
        internal static bool SuppressAttackWhileBlocking(Player player) =>
            Plugin.Policy.Enabled && Plugin.Policy.BlockCancel != BlockCancelMode.Off &&
            IsLocalOwner(player) && IsRawBlocking(player) && CanBeginBlock(player);

        internal static void MarkCommitted(Attack attack, Character character)
        {
            // Only attacks of the local, owned player are marked as committed.
            if (attack == null || !(character is Player player) ||
                !IsLocalOwner(player)) return;
            CommittedAttacks.Add(attack);
        }

        internal static void ClearAttack(Attack attack)
        {
            if (attack == null) return;
            CommittedAttacks.Remove(attack);
            CancelledAttacks.Remove(attack);
        }
        internal static void Clear()
        {
            CommittedAttacks.Clear();
            CancelledAttacks.Clear();
            RecoveryPlayer = null;
            AttackRecoveryUntil = 0f;
            ReportedInvalidRecovery = false;
        }
    }

    /// <summary>Capture raw input before vanilla's down-transition reset flag.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class BlockInputPatch
    {
        /// <summary>
        /// The flag is read before the original runs, so ApplyInput can tell a new press from a
        /// held one.
        /// </summary>
        static void Prefix(Player __instance, out bool __state) =>
            __state = ResponsiveBlock.IsRawBlocking(__instance);

        static void Postfix(Player __instance, bool __state) =>
            ResponsiveBlock.ApplyInput(__instance, __state);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.InAttack))]
    static class BlockCancelAttackStatePatch
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // Makes a cancelled attack look finished to every caller of InAttack.
            if (__result && ResponsiveBlock.IsCancelling(__instance)) __result = false;
        }
    }

    /// <summary>The attack's hit trigger commits it, so RecoveryOnly may cancel what follows.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    static class AttackCommitPatch
    {
        static void Postfix(Attack __instance, Humanoid ___m_character) =>
            ResponsiveBlock.MarkCommitted(__instance, ___m_character);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    static class AttackStopPatch
    {
        static void Postfix(Attack __instance) => ResponsiveBlock.ClearAttack(__instance);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class BlockPriorityPatch
    {
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Non-player humanoids always start attacks normally.
            if (!(__instance is Player player)) return true;
            if (!ResponsiveBlock.SuppressAttackDuringRecovery(player) &&
                !ResponsiveBlock.SuppressAttackWhileBlocking(player)) return true;
            // Setting __result false and skipping the original refuses the attack start.
            __result = false;
            return false;
        }
    }
}
