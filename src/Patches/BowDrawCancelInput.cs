/*
 * Cancels a bow draw for the local player when the configured hotkey is pressed mid-draw, then
 * swallows the attack input that is still held afterwards. TryCancel checks every condition,
 * writes -1 to the humanoid's draw time, clears the draw animation bool, records the player and
 * frame, and arms a latch. The SetControls prefix calls ShouldSuppressControls, which zeroes
 * attack and attackHold until both are released. The Interact prefix refuses interaction on the
 * frame of a cancel. Reset clears the latch and the recorded player and frame.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace MELNOTO.BetterCombat.Patches
{
    internal static class BowDrawCancelRules
    {
        /// <summary>
        /// Every argument must be true, so any single false, such as a non-bow weapon, refuses the
        /// cancel.
        /// </summary>
        internal static bool CanCancel(bool policyEnabled, bool localOwner,
                                       bool gameplayInputAvailable, bool hotkeyDown,
                                       bool drawingBow, bool drawBowWeapon) =>
            policyEnabled && localOwner && gameplayInputAvailable &&
            hotkeyDown && drawingBow && drawBowWeapon;
    }

    /// <summary>
    /// One-shot latch: once armed, it reports suppression while attack or attackHold is true and
    /// disarms itself on the first call where both are false.
    /// </summary>
    internal sealed class BowDrawCancelLatch
    {
        bool _armed;

        internal void Arm() => _armed = true;

        /// <summary>
        /// Example: after Arm, calls of (true,false) and (false,true) return true, then
        /// (false,false) returns false and disarms, so a later fresh press is not suppressed.
        /// </summary>
        internal bool ShouldSuppress(bool attack, bool attackHold)
        {
            if (!_armed) return false;
            if (attack || attackHold) return true;
            _armed = false;
            return false;
        }

        internal void Reset() => _armed = false;
    }

    static class BowDrawCancelInput
    {
        static readonly AccessTools.FieldRef<Humanoid, float> AttackDrawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        static readonly BowDrawCancelLatch HeldAttackLatch = new BowDrawCancelLatch();
        /// <summary>
        /// ShouldAllowInteraction compares both the player and the frame, while
        /// ShouldSuppressControls compares only the player.
        /// </summary>
        static Player _cancelledPlayer;
        static int _cancelledFrame = -1;

        internal static void Poll() => TryCancel(Player.m_localPlayer);

        internal static bool TryCancel(Player player)
        {
            var settings = Plugin.Settings;
            // When there are no settings, a KeyCode.None shortcut is used in place of the
            // configured hotkey.
            var hotkey = settings != null
                ? settings.BowDrawCancelHotkey.Value
                : new KeyboardShortcut(UnityEngine.KeyCode.None);
            var weapon = player
                ? player.GetCurrentWeapon()
                : null;
            if (!BowDrawCancelRules.CanCancel(
                    Plugin.Policy.Enabled,
                    ResponsiveBlock.IsLocalOwner(player),
                    DodgeInput.GameplayInputAvailable(),
                    hotkey.IsDown(),
                    player && player.IsDrawingBow(),
                    weapon != null && weapon.m_shared != null &&
                        WeaponKinds.IsDrawBow(weapon.m_shared.m_skillType))) return false;

            AttackDrawTime.Invoke(player) = -1f;
            var drawState = weapon.m_shared.m_attack.m_drawAnimationState;
            var zAnim = player.GetZAnim();
            if (zAnim != null && !string.IsNullOrEmpty(drawState))
                zAnim.SetBool(drawState, false);
            Plugin.Core?.Metrics.Increment(Plugin.ModuleId, "bow_draws_cancelled", 1);
            _cancelledPlayer = player;
            _cancelledFrame = UnityEngine.Time.frameCount;
            HeldAttackLatch.Arm();
            return true;
        }

        internal static bool ShouldSuppressControls(Player player, bool attack,
                                                    bool attackHold)
        {
            // A cancel made inside this call also suppresses the controls passed on this same
            // call.
            if (TryCancel(player)) return true;
            if (_cancelledPlayer != player) return false;
            var suppress = HeldAttackLatch.ShouldSuppress(attack, attackHold);
            // The player is forgotten only once the latch has disarmed and neither input is held.
            if (!suppress && !attack && !attackHold) _cancelledPlayer = null;
            return suppress;
        }

        internal static bool ShouldAllowInteraction(Player player)
        {
            // An interaction on the same frame as a cancel is refused, whatever TryCancel would
            // now report.
            if (_cancelledPlayer == player &&
                _cancelledFrame == UnityEngine.Time.frameCount) return false;
            // If no earlier cancel matched, a cancel made here also refuses the interaction.
            return !TryCancel(player);
        }

        internal static void Reset()
        {
            HeldAttackLatch.Reset();
            _cancelledPlayer = null;
            _cancelledFrame = -1;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class BowDrawCancelControlsPatch
    {
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold)
        {
            if (!BowDrawCancelInput.ShouldSuppressControls(
                    __instance, attack, attackHold)) return;
            // The arguments are passed by ref, so clearing them means the original SetControls
            // sees no attack input.
            attack = false;
            attackHold = false;
        }
    }

    /// <summary>Discard the same drawback's interaction half.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    static class BowDrawCancelInteractionPatch
    {
        static bool Prefix(Player __instance) =>
            BowDrawCancelInput.ShouldAllowInteraction(__instance);
    }
}
