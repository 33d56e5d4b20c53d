/*
 * Decides which running attacks a dodge must not abort: those made with a weapon whose skill is
 * pickaxes or axes. A null attack, weapon or shared data counts as unprotected.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

internal static class HarvestRules
{
    internal static bool IsProtectedWeapon(Skills.SkillType skill)
        => skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.Axes;

    internal static bool MustPreserveAttack(Attack attack)
    {
        ItemDrop.ItemData weapon = attack?.GetWeapon();
        ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
        return shared != null && IsProtectedWeapon(shared.m_skillType);
    }
}
