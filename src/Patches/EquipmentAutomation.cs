/*
 * Automates two equipment tasks for the local player. After any successful equip, a shield is
 * remembered; a one-handed weapon equipped with an empty left hand pulls in a shield, preferring
 * the last one used. When the game hides hand items while the player swims, the held items are
 * captured. Each player Update then tries to put them back once the player is out of the water and
 * not attacking, dodging or dead, and drops the capture if the player equipped something else in a
 * hidden hand. The _restoringWaterItems flag keeps equips made during a restore from running the
 * shield automation.
 */
using BepInEx.Logging;
using MELNOTO.ModCore.API;
using HarmonyLib;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class AutoEquipShieldPatch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item,
                                bool __result)
    {
        if (__instance is Player player)
            EquipmentAutomation.OnEquipped(player, item, __result);
    }
}

internal static class EquipmentRules
{
    internal static bool IsOneHandedWeapon(ItemDrop.ItemData.ItemType type)
        => type == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    internal static bool IsOneHandedWeapon(ItemDrop.ItemData item)
        => item != null && item.m_shared != null
           && IsOneHandedWeapon(item.m_shared.m_itemType);
    internal static bool IsShield(ItemDrop.ItemData.ItemType type)
        => type == ItemDrop.ItemData.ItemType.Shield;
    internal static bool IsShield(ItemDrop.ItemData item)
        => item != null && item.m_shared != null
           && IsShield(item.m_shared.m_itemType);
    /// <summary>
    /// Items without durability are always usable; the others need durability above zero.
    /// </summary>
    internal static bool IsUsable(ItemDrop.ItemData item)
        => item != null && item.m_shared != null
           && (!item.m_shared.m_useDurability || item.m_durability > 0f);
    /// <summary>
    /// Swimming blocks a restore unless the player is also on the ground.
    /// </summary>
    internal static bool CanRestore(bool swimming, bool onGround, bool dead,
                                    bool inAttack, bool inDodge)
        => (!swimming || onGround) && !dead && !inAttack && !inDodge;

    /// <summary>
    /// An empty hand is never a replacement; item identity is compared, so only a different item
    /// object counts.
    /// </summary>
    internal static bool IsDeliberateReplacement(ItemDrop.ItemData current,
                                                 ItemDrop.ItemData remembered)
        => current != null && !ReferenceEquals(current, remembered);
}

internal static class EquipmentAutomation
{
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
        RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(
            "m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
        LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(
            "m_leftItem");
    /// <summary>
    /// Recorded even when auto-equip is off, so FindShield can prefer the last shield the player
    /// held.
    /// </summary>
    private static ItemDrop.ItemData _lastShield;
    private static ItemDrop.ItemData _waterRight;
    private static ItemDrop.ItemData _waterLeft;
    /// <summary>
    /// Set once a hide that remembered something also took the left hand; only then can the left
    /// hand cancel the restore.
    /// </summary>
    private static bool _waterLeftHidden;
    private static bool _restoringWaterItems;

    internal static void OnEquipped(Player player, ItemDrop.ItemData item,
                                    bool equipped)
    {
        BetterCombatConfig settings = Plugin.Settings;
        if (!equipped || settings == null || !Plugin.Policy.Enabled
            || !ResponsiveBlock.IsLocalOwner(player)) return;
        // Shields return here, so equipping a shield never starts another shield search.
        if (EquipmentRules.IsShield(item)) { _lastShield = item; return; }
        // Skipped during a restore, so restoring the right-hand weapon cannot grab a shield before
        // the captured left item is put back.
        if (_restoringWaterItems || !settings.AutoEquipShield.Value
            || !EquipmentRules.IsOneHandedWeapon(item)
            || GetLeftItem(player) != null) return;

        // EquipItem runs this postfix again; the shield branch above only records the shield.
        ItemDrop.ItemData shield = FindShield(player.GetInventory());
        if (shield != null && player.EquipItem(shield))
            Plugin.Core?.Metrics.Increment(Plugin.ModuleId,
                "shields_auto_equipped");
    }

    /// <summary>
    /// Captures only in water and off the ground. An existing capture is never overwritten, so
    /// repeated hides keep the first loadout instead of empty hands.
    /// </summary>
    internal static void CaptureSwimmingItems(Player player, bool onlyRightHand)
    {
        BetterCombatConfig settings = Plugin.Settings;
        if (settings == null || !settings.RestoreWeaponsAfterSwimming.Value
            || !Plugin.Policy.Enabled || !ResponsiveBlock.IsLocalOwner(player)
            || !player.IsSwimming() || player.IsOnGround()) return;
        if (_waterRight == null && GetRightItem(player) != null)
            _waterRight = GetRightItem(player);
        if (!onlyRightHand && _waterLeft == null
            && GetLeftItem(player) != null)
            _waterLeft = GetLeftItem(player);
        if (!onlyRightHand && (_waterRight != null || _waterLeft != null))
            _waterLeftHidden = true;
    }

    internal static void TryRestoreSwimmingItems(Player player)
    {
        if (!ResponsiveBlock.IsLocalOwner(player)) return;
        // With nothing captured, the method returns before reading any settings.
        if (_waterRight == null && _waterLeft == null) return;
        BetterCombatConfig settings = Plugin.Settings;
        // Turning the feature or the policy off drops the capture rather than leaving it to be
        // restored later.
        if (settings == null || !settings.RestoreWeaponsAfterSwimming.Value
            || !Plugin.Policy.Enabled) { ClearWaterItems(); return; }
        // When a restore is not possible yet, the capture is kept and the next Update retries.
        if (!EquipmentRules.CanRestore(player.IsSwimming(), player.IsOnGround(), player.IsDead(),
            player.InAttack(), player.InDodge())) return;

        ItemDrop.ItemData currentRight = GetRightItem(player);
        ItemDrop.ItemData currentLeft = GetLeftItem(player);
        // If the player equipped something else in a hidden hand, the whole captured loadout is
        // abandoned.
        if (EquipmentRules.IsDeliberateReplacement(currentRight, _waterRight)
            || _waterLeftHidden
               && EquipmentRules.IsDeliberateReplacement(currentLeft, _waterLeft)) {
            ClearWaterItems();
            return;
        }
        Inventory inventory = player.GetInventory();
        _restoringWaterItems = true;
        try {
            ItemDrop.ItemData pendingRight = RestoreHand(player, inventory, _waterRight, true);
            ItemDrop.ItemData pendingLeft = RestoreHand(player, inventory, _waterLeft, false);
            // An item whose equip was refused keeps the whole capture for the next Update.
            // Otherwise the capture is cleared, including hands that were skipped because their
            // item was gone, broken or the hand was occupied.
            if (pendingRight == null && pendingLeft == null) ClearWaterItems();
        } finally { _restoringWaterItems = false; }
        if (_waterRight == null && _waterLeft == null)
            Plugin.Core?.Metrics.Increment(Plugin.ModuleId,
                "swim_loadouts_restored");
    }

    internal static void Clear()
    { _lastShield = null; ClearWaterItems(); _restoringWaterItems = false; }

    /// <summary>
    /// Returns the last shield if it is still carried and usable, else the first usable shield in
    /// grid order, or null when there is none.
    /// </summary>
    private static ItemDrop.ItemData FindShield(Inventory inventory)
    {
        if (inventory == null) return null;
        if (_lastShield != null && inventory.ContainsItem(_lastShield)
            && EquipmentRules.IsUsable(_lastShield)) return _lastShield;
        foreach (ItemDrop.ItemData candidate in inventory.GetAllItemsInGridOrder())
            if (EquipmentRules.IsShield(candidate) && EquipmentRules.IsUsable(candidate))
                return candidate;
        return null;
    }
    private static ItemDrop.ItemData RestoreHand(Player player, Inventory inventory,
                                                 ItemDrop.ItemData remembered,
                                                 bool rightHand)
    {
        // Null means nothing is left to do for this hand: nothing was captured, the item is gone
        // or broken, it is already held, or the hand holds something else. Only a refused
        // EquipItem returns the item as still pending.
        if (remembered == null) return null;
        if (inventory == null || !inventory.ContainsItem(remembered)
            || !EquipmentRules.IsUsable(remembered)) return null;
        ItemDrop.ItemData current = rightHand
            ? GetRightItem(player) : GetLeftItem(player);
        if (ReferenceEquals(current, remembered)) return null;
        if (current != null) return null;
        // Native EquipItem may reject a slot/shield edge case. Retry later without
        // discarding the captured pair.
        if (!player.EquipItem(remembered)) return remembered;
        return null;
    }

    private static ItemDrop.ItemData GetRightItem(Humanoid humanoid)
    { return RightItem(humanoid); }
    private static ItemDrop.ItemData GetLeftItem(Humanoid humanoid)
    { return LeftItem(humanoid); }
    private static void ClearWaterItems()
    { _waterRight = null; _waterLeft = null; _waterLeftHidden = false; }

}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
internal static class RememberSwimmingItemsPatch
{
    private static void Prefix(Humanoid __instance, bool onlyRightHand)
    {
        if (__instance is Player player)
            EquipmentAutomation.CaptureSwimmingItems(player, onlyRightHand);
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class RestoreSwimmingItemsPatch
{
    private static void Postfix(Player __instance)
        => EquipmentAutomation.TryRestoreSwimmingItems(__instance);
}
