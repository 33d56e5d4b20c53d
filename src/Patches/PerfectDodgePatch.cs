/*
 * Scales the stamina refund of a perfect dodge for one call. The prefix saves the game's
 * multiplier and multiplies it by the policy factor; the postfix puts the saved value back, shows
 * training feedback and publishes a dodge-resolved event when the core is present.
 */
using HarmonyLib;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat.Patches;

[HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
internal static class PerfectDodgePatch
{
    private static void Prefix(Player __instance, out float __state)
    {
        __state = __instance.m_perfectDodgeStaminaReturnMultiplier;
        if (Plugin.Policy.Enabled) {
            __instance.m_perfectDodgeStaminaReturnMultiplier *=
                Plugin.Policy.PerfectDodgeRefundMultiplier;
        }
    }

    private static void Postfix(Player __instance, float __state)
    {
        __instance.m_perfectDodgeStaminaReturnMultiplier = __state;
        TrainingFeedback.Show(__instance, "Perfect dodge");
        if (Plugin.Core != null) {
            Plugin.Core.Events.Publish(Plugin.ModuleId,
                new CombatDodgeResolvedEvent(CombatRulesBridge.Action("dodge"),
                    CombatActorSnapshot.From(CombatIdentity.Actor(__instance)), CombatActorSnapshot.None,
                    true, 0f, 0f, CombatIdentity.Context(__instance, null), CombatRulesBridge.Now, true));
        }
    }
}
