/*
 * Covers the automatic shield choice for one-handed weapons, and the hiding and restoring of hand
 * items around swimming. It uses real equip calls and frames, the plugin's metrics counters and
 * two static rule helpers. The left hand is read through the player's private field, since the
 * tests check which exact shield object sits there.
 */
using MELNOTO.BetterCombat.Patches;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class EquipmentTests : PluginTest
{
    private static ItemDrop.ItemData Shield() => Item(ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Swords);

    [Fact]
    public void AOneHandedWeaponBringsTheLastUsedOrFirstUsableShield()
    {
        Start();
        var player = LocalPlayer();
        // A shield that uses durability and has none left is passed over. Equipping the sword
        // therefore picks the first usable shield, and the counter records one auto-equip.
        var broken = Shield();
        broken.m_shared.m_useDurability = true;
        broken.m_durability = 0f;
        var first = Shield();
        var second = Shield();
        foreach (var shield in new[] { broken, first, second }) player.GetInventory().AddItem(shield);
        var sword = Equip(player, Sword());
        Assert.Same(first, Field<ItemDrop.ItemData>(player, "m_leftItem"));
        Assert.Equal(1, Core.Metrics.Get(Plugin.ModuleId, "shields_auto_equipped"));

        // Equipping the second shield by hand makes it the last used, so after both hands are
        // emptied the sword brings it back instead of the first.
        Assert.True(player.EquipItem(second));
        player.UnequipItem(second);
        player.UnequipItem(sword);
        Assert.True(player.EquipItem(sword));
        Assert.Same(second, Field<ItemDrop.ItemData>(player, "m_leftItem"));
    }

    [Fact]
    public void HandItemsHiddenForSwimmingComeBackOnGround()
    {
        Start();
        var player = LocalPlayer();
        var axe = Equip(player, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes));
        var shield = Equip(player, Shield());
        // Swimming while off the ground hides the hand items within one frame. Touching ground
        // again brings back both the axe and the shield and counts one restore.
        player.m_swimming = true;
        player.m_onGround = false;
        Frame();
        Assert.Null(player.GetCurrentWeapon());

        player.m_onGround = true;
        Frame();

        Assert.Same(axe, player.GetCurrentWeapon());
        Assert.Same(shield, Field<ItemDrop.ItemData>(player, "m_leftItem"));
        Assert.Equal(1, Core.Metrics.Get(Plugin.ModuleId, "swim_loadouts_restored"));

        // A hide that takes only the right hand leaves the shield where it was: no choice of the player's.
        player.m_onGround = false;
        player.HideHandItems(onlyRightHand: true);
        player.m_onGround = true;
        Frame();
        Assert.Same(axe, player.GetCurrentWeapon());
    }

    [Fact]
    public void AHandFilledByThePlayerCancelsTheRestore()
    {
        Start();
        var player = LocalPlayer();
        Equip(player, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes));
        player.m_swimming = true;
        player.m_onGround = false;
        Frame();
        // Filling the left hand during the swim counts as the player's own choice, so landing
        // restores nothing and the right hand stays empty.
        Equip(player, Shield());
        player.m_onGround = true;
        Frame();
        Assert.Null(player.GetCurrentWeapon());

        // Only these argument combinations are fixed here. IsDeliberateReplacement is false when
        // the first argument is null.
        Assert.True(EquipmentRules.CanRestore(true, true, false, false, false));
        Assert.False(EquipmentRules.CanRestore(false, true, false, true, false));
        Assert.False(EquipmentRules.IsDeliberateReplacement(null, Shield()));
    }
}
