/*
 * Maps a preset to a policy: Custom returns the caller's object as is, Relaxed and Precise start
 * from defaults and change a few values, and any other preset yields plain defaults.
 */
namespace MELNOTO.BetterCombat
{
    internal static class CombatPresets
    {
        internal static CombatPolicy Apply(CombatPreset preset,
            CombatPolicy custom)
        {
            if (preset == CombatPreset.Custom) return custom;
            // Only Enabled is carried over; a custom BowStaminaMultiplier of 2 becomes 1 under
            // Precise and 0.75 under Relaxed.
            var policy = new CombatPolicy { Enabled = custom.Enabled };
            if (preset == CombatPreset.Relaxed)
            {
                policy.PerfectBlockWindow = .4f;
                policy.BlockStaminaMultiplier = 0.75f;
                policy.DodgeStaminaMultiplier = 0.75f;
                policy.MeleeStaminaMultiplier = policy
                    .BowStaminaMultiplier = policy
                    .SpearStaminaMultiplier = 0.75f;
                policy.PerfectDodgeRefundMultiplier = 1.25f;
            }
            else if (preset == CombatPreset.Precise)
            {
                policy.PerfectBlockWindow = .15f;
                policy.BlockCancel = BlockCancelMode.Off;
                policy.MeleeCharacterRadiusBonus = 0;
                policy.BowTrajectory = BowTrajectoryMode.Native;
            }
            return policy;
        }
    }
}
