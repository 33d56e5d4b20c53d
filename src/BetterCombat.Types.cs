namespace MELNOTO.BetterCombat;

/// <summary>
/// How a new block press treats a running attack. The byte value travels in the policy, so the order is
/// part of the wire format.
/// </summary>
public enum BlockCancelMode { Off, RecoveryOnly, Full }

public enum CombatPreset { Custom, Standard, Relaxed, Precise }

public enum BowTrajectoryMode { Native, Progressive }

public enum BowZoomMode { Off, WhileDrawing, WhileEquipped }

/// <summary>
/// Shows local timing feedback on the HUD when HUD.TrainingFeedback is on; other characters see nothing.
/// </summary>
internal static class TrainingFeedback
{
    internal static void Show(Character character, string text)
    {
        if (Plugin.Settings == null || !Plugin.Settings.TrainingFeedback.Value || !character
            || character != Player.m_localPlayer || !MessageHud.instance) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
    }
}
