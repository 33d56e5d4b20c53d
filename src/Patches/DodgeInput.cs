/*
 * Turns a dodge press into a call to the game's Player.Dodge that takes priority over attacks,
 * blocks and jumps. The SetControls prefix asks Request whether a dodge is wanted; if so, it
 * clears every other control for that call and snapshots the queued-dodge timer. The postfix then
 * calls Complete, which invokes Dodge only if the game did not queue one itself. DodgePriority
 * holds the marked player and a per-thread override depth. While the override is active, the
 * encumbrance, stagger and in-attack checks read false for that player, both during the direct
 * Dodge call and inside UpdateDodge, whose prefix and finalizer bracket it. Clear resets all of
 * this state.
 */
using BepInEx.Logging;
using System;
using HarmonyLib;
using MELNOTO.ModCore.API;
using System.Reflection;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

internal static class DodgeDirection
{
    /// <summary>
    /// A squared magnitude of 0.01 means a horizontal length of at least 0.1; anything shorter
    /// counts as no direction.
    /// </summary>
    internal static bool HasDirection(Vector3 direction) => direction.sqrMagnitude >= 0.01f;

    /// <summary>
    /// With no movement input the dodge goes away from where the player looks, e.g. a look of
    /// (0,0,1) gives (0,0,-1). If the look is also vertical, it falls back to world back.
    /// </summary>
    internal static Vector3 ResolveWorld(Vector3 currentMoveDirection, Vector3 lookDirection)
    {
        currentMoveDirection.y = 0f;
        if (HasDirection(currentMoveDirection)) return currentMoveDirection.normalized;
        lookDirection.y = 0f;
        if (HasDirection(lookDirection)) return -lookDirection.normalized;
        return Vector3.back;
    }
}

internal static class DodgePriorityRules
{
    /// <summary>
    /// A jump counts as the game's own dodge input when block is pressed, held or already active;
    /// the dodge button counts on its own.
    /// </summary>
    internal static bool IsNativeRequest(bool dodge, bool jump, bool blockPressed,
                                         bool blockHeld, bool alreadyBlocking)
    {
        return dodge || (jump && (blockPressed || blockHeld || alreadyBlocking));
    }
}

/// <summary>
/// QueuedBefore holds m_queuedDodgeTimer as it was before the game's SetControls ran, so Complete
/// can tell whether the game queued a dodge itself.
/// </summary>
internal sealed class DodgeRequestState
{
    internal bool Requested;
    internal float QueuedBefore;
}

internal static class DodgeInput
{
    private static readonly AccessTools.FieldRef<Player, float>
        QueuedDodge = AccessTools.FieldRefAccess<Player, float>(
            "m_queuedDodgeTimer");
    private static readonly AccessTools.FieldRef<Character, Vector3>
        MoveDirection = AccessTools.FieldRefAccess<Character, Vector3>(
            "m_moveDir");
    private static readonly MethodInfo NativeDodge =
        AccessTools.DeclaredMethod(typeof(Player), "Dodge", new[] { typeof(Vector3) });
    private static int _lastInventoryPressFrame = -1;
    /// <summary>
    /// False while the console, a menu, a text input, the inventory, a store, the map or a focused
    /// chat is open.
    /// </summary>
    internal static bool GameplayInputAvailable()
    {
        return !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible()
            && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
            && !Minimap.IsOpen() && !(Chat.instance && Chat.instance.HasFocus());
    }

    /// <summary>
    /// Used only with the inventory open and keyboard or mouse input. Any other modal or build-UI
    /// focus, an input delay, free-fly, or a dead, teleporting, in-cutscene or attached player
    /// blocks it.
    /// </summary>
    internal static bool InventoryInputAvailable(Player player)
    {
        return InventoryGui.IsVisible()
            && !ZInput.IsGamepadActive()
            && !PlayerController.HasInputDelay && !GameCamera.InFreeFly()
            && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible()
            && !StoreGui.IsVisible() && !Minimap.IsOpen()
            && !Minimap.InTextInput() && !(Chat.instance && Chat.instance.HasFocus())
            && Hud.instance && !Hud.IsPieceSelectionVisible() && !Hud.InRadial()
            && Hud.instance.m_buildUi != null
            && !Hud.instance.m_buildUi.SearchFieldFocused
            && !PlayerCustomizaton.IsBarberGuiVisible() && !player.IsDead()
            && !player.IsTeleporting() && !player.InCutscene() && !player.IsAttached();
    }

    /// <summary>
    /// Every early exit returns an unrequested state, so the caller never receives null.
    /// </summary>
    internal static DodgeRequestState Request(Player player, bool nativeDodgePressed)
    {
        var state = new DodgeRequestState();
        if (Plugin.Settings == null || !Plugin.Policy.Enabled || !ResponsiveBlock.IsLocalOwner(player))
            return state;
        // While the inventory is open, the AltDodge button is read directly instead of the game's
        // input. The frame check keeps a second call in the same frame from firing twice.
        if (InventoryGui.IsVisible()) {
            if (!InventoryInputAvailable(player) || !ZInput.GetButtonDown("AltDodge")
                || _lastInventoryPressFrame == Time.frameCount) return state;
            _lastInventoryPressFrame = Time.frameCount;
        } else if (!GameplayInputAvailable() || !nativeDodgePressed)
            return state;

        // Competing actions are cancelled and the player is marked here, before the game's
        // SetControls runs, so the following UpdateDodge also runs with the override.
        state.Requested = true;
        state.QueuedBefore = QueuedDodge(player);
        DodgePriority.CancelCompetingActions(player);
        DodgePriority.Mark(player);
        return state;
    }

    internal static void Complete(Player player, DodgeRequestState state)
    {
        // If the timer rose during SetControls, the game is already handling this dodge, and
        // calling Dodge again would double it.
        if (state == null || !state.Requested
            || QueuedDodge(player) > state.QueuedBefore) return;

        Vector3 direction = DodgeDirection.ResolveWorld(
            MoveDirection(player), player.GetLookDir());
        try {
            DodgePriority.CancelCompetingActions(player);
            // The override makes IsEncumbered, IsStaggering and InAttack read false for this
            // player while Dodge runs; the inner finally keeps the depth balanced if Dodge throws.
            DodgePriority.EnterLockOverride(player);
            try { NativeDodge.Invoke(player, new object[] { direction }); }
            finally { DodgePriority.ExitLockOverride(); }
            // A timer that rose after the call shows Dodge queued the request; only then is the
            // metric counted.
            if (QueuedDodge(player) > state.QueuedBefore)
                Plugin.Core?.Metrics.Increment(Plugin.ModuleId,
                    "hotkey_dodges_queued");
        } catch (TargetInvocationException ex) {
            Plugin.Log.LogError("Native dodge invocation failed: "
                                + (ex.InnerException ?? ex));
        }
    }

    internal static void Clear()
    {
        _lastInventoryPressFrame = -1;
        DodgePriority.Clear();
    }
}

internal static class DodgePriority
{
    private static readonly AccessTools.FieldRef<Humanoid, Attack>
        CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Player, float>
        QueuedPrimary = AccessTools.FieldRefAccess<Player, float>(
            "m_queuedAttackTimer");
    private static readonly AccessTools.FieldRef<Player, float>
        QueuedSecondary = AccessTools.FieldRefAccess<Player, float>(
            "m_queuedSecondAttackTimer");
    private static readonly AccessTools.FieldRef<Player, float>
        QueuedDodge = AccessTools.FieldRefAccess<Player, float>(
            "m_queuedDodgeTimer");
    private static readonly MethodInfo ClearActionQueue =
        AccessTools.Method(typeof(Player), "ClearActionQueue");
    private static readonly MethodInfo StopEmote = AccessTools.Method(
        typeof(Player), "StopEmote");
    /// <summary>
    /// Thread-static, so the override only affects checks made on the thread that entered it. The
    /// depth lets nested Enter/Exit pairs share one player.
    /// </summary>
    [ThreadStatic] private static Player _lockOverridePlayer;
    [ThreadStatic] private static int _lockOverrideDepth;
    /// <summary>
    /// Set by Request and kept by EndUpdate while a dodge is still queued, so several UpdateDodge
    /// frames can run with the override until the dodge starts.
    /// </summary>
    private static Player _priorityPlayer;

    internal static void Mark(Player player) => _priorityPlayer = player;
    internal static bool IsMarked(Player player) => player && _priorityPlayer == player;

    /// <summary>
    /// Axe and pickaxe swings keep running and get no abort trigger. Queued attacks, the action
    /// queue, emotes and raw blocking are cleared in every case.
    /// </summary>
    internal static void CancelCompetingActions(Player player)
    {
        if (!player) return;
        Attack currentAttack = CurrentAttack(player);
        bool preserveHarvest = currentAttack != null && HarvestRules.MustPreserveAttack(currentAttack);
        if (currentAttack != null && !preserveHarvest) currentAttack.Abort();
        QueuedPrimary(player) = 0f;
        QueuedSecondary(player) = 0f;
        ClearActionQueue.Invoke(player, null);
        StopEmote.Invoke(player, null);
        ResponsiveBlock.SetRawBlocking(player, false);
        ZSyncAnimation zAnim = player.GetZAnim();
        if (currentAttack != null && !preserveHarvest && zAnim != null)
            zAnim.SetTrigger("attack_abort");
    }

    internal static bool BeginUpdate(Player player)
    {
        if (!IsMarked(player)) return false;
        CancelCompetingActions(player);
        EnterLockOverride(player);
        return true;
    }

    internal static void EndUpdate(Player player, bool active)
    {
        if (!active) return;
        ExitLockOverride();
        // Once the queued timer reaches zero, or the player is gone, the mark is dropped and later
        // updates run without the override.
        if (!player || QueuedDodge(player) <= 0f) _priorityPlayer = null;
    }

    internal static void EnterLockOverride(Player player)
    { _lockOverridePlayer = player; _lockOverrideDepth++; }
    /// <summary>
    /// The depth never goes below zero, and the player is released only when the outermost Exit
    /// balances the first Enter.
    /// </summary>
    internal static void ExitLockOverride()
    {
        if (_lockOverrideDepth > 0) _lockOverrideDepth--;
        if (_lockOverrideDepth == 0) _lockOverridePlayer = null;
    }
    internal static bool Overrides(Character character)
    { return _lockOverrideDepth > 0 && character && _lockOverridePlayer == character; }
    internal static void Clear()
    { _priorityPlayer = null; _lockOverridePlayer = null; _lockOverrideDepth = 0; }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class DodgeInputPatch
{
    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                               ref bool secondaryAttack, ref bool secondaryAttackHold,
                               ref bool block, ref bool blockHold, ref bool jump,
                               ref bool dodge, out DodgeRequestState __state)
    {
        // Block inputs are read here, before they are cleared below, so jump plus block still
        // counts as a request.
        bool nativeDodgePressed = DodgePriorityRules.IsNativeRequest(
            dodge, jump, block, blockHold, ResponsiveBlock.IsRawBlocking(__instance));
        __state = DodgeInput.Request(__instance, nativeDodgePressed);
        if (__state == null || !__state.Requested) return;
        // With all controls false, the game's SetControls cannot start an attack, block or jump,
        // or queue its own dodge. Complete then issues the dodge itself.
        attack = false; attackHold = false; secondaryAttack = false;
        secondaryAttackHold = false; block = false; blockHold = false;
        jump = false; dodge = false;
    }

    private static void Postfix(Player __instance, DodgeRequestState __state)
        => DodgeInput.Complete(__instance, __state);
}

[HarmonyPatch(typeof(Player), "UpdateDodge")]
internal static class PriorityDodgeUpdatePatch
{
    private static void Prefix(Player __instance, out bool __state)
        => __state = DodgePriority.BeginUpdate(__instance);

    /// <summary>
    /// A finalizer, so the override is exited even if UpdateDodge throws; returning the caught
    /// exception lets it propagate unchanged.
    /// </summary>
    private static Exception Finalizer(Player __instance, bool __state,
                                       Exception __exception)
    {
        DodgePriority.EndUpdate(__instance, __state);
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.IsEncumbered))]
internal static class PriorityDodgeEncumbrancePatch
{
    /// <summary>
    /// Each of these three postfixes only turns true into false, and only for the character holding
    /// the override.
    /// </summary>
    private static void Postfix(Character __instance, ref bool __result)
    { if (__result && DodgePriority.Overrides(__instance)) __result = false; }
}

[HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
internal static class PriorityDodgeStaggerPatch
{
    private static void Postfix(Character __instance, ref bool __result)
    { if (__result && DodgePriority.Overrides(__instance)) __result = false; }
}

[HarmonyPatch(typeof(Player), nameof(Player.InAttack))]
internal static class PriorityDodgeAttackPatch
{
    private static void Postfix(Player __instance, ref bool __result)
    { if (__result && DodgePriority.Overrides(__instance)) __result = false; }
}
