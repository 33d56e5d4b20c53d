/*
 * Pure helpers: perfect blocks only apply against melee hits. A block press cancels an attack in
 * Full mode on any new press, or in RecoveryOnly only once the attack is committed, and never for
 * protected attacks.
 */
namespace MELNOTO.BetterCombat.Patches
{
    internal static class DefenseRules
    {
        internal static bool CanPerfectBlock(bool ranged) => !ranged;

        internal static bool ShouldCancelIntoBlock(BlockCancelMode mode,
            bool newBlockPress, bool isBlocking, bool inAttack,
            bool committed, bool protectedAttack)
        {
            if (!isBlocking || !inAttack || protectedAttack) return false;
            if (mode == BlockCancelMode.Full) return newBlockPress;
            return mode == BlockCancelMode.RecoveryOnly && committed && newBlockPress;
        }
    }
}
