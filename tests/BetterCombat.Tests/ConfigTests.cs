/*
 * Tests the plugin's configuration file: writing every default on first start, clamping edited
 * values, carrying over a legacy file, dropping obsolete keys, moving old defaults once by a
 * stored revision, presets that override the effective policy, and how ModCore lists each setting.
 * Several tests read back the text the plugin saved, edit it, call Stop, and pass the edited text
 * to the next Start, so each check sees what a restart with a hand-edited file would produce.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using MELNOTO.ModCore.API;
using Xunit;

namespace MELNOTO.BetterCombat.Tests;

public class ConfigTests : PluginTest
{
    /// <summary>
    /// Reads the file again on every use, so each assertion sees the file as it is at that moment.
    /// </summary>
    private string Saved => File.ReadAllText(ConfigPath);

    [Fact]
    public void FirstStartWritesEveryDefaultAndTheNextStartUsesEditedValuesClamped()
    {
        Start();
        // Counts the lines holding a key = value pair, so the first start writes 39 settings.
        Assert.Equal(39, Saved.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Contains("PerfectBlockWindow = 0.25", Saved);
        Assert.Contains("BowDrawCancelHotkey = E", Saved);
        Assert.Contains("BlockCancelMode = RecoveryOnly", Saved);
        var edited = Saved.Replace("KnockbackSpeed = 8", "KnockbackSpeed = 12").Replace("PerfectBlockWindow = 0.25", "PerfectBlockWindow = 7");
        Stop();

        Start(edited);

        Assert.Equal(12f, Plugin.Policy.KnockbackSpeed);
        // The edited 12 for KnockbackSpeed is kept, while 7 for PerfectBlockWindow comes back as
        // 1, so the window is clamped to at most 1.
        Assert.Equal(1f, Plugin.Policy.PerfectBlockWindow);
    }

    [Fact]
    public void LegacyFileIsRenamedWithItsValuesUnlessTheNewFileExists()
    {
        var legacy = Path.Combine(ConfigFolder, ConfigFileMigration.LegacyFileName);
        File.WriteAllText(legacy, "[Knockback]\nKnockbackSpeed = 12\n");
        Start();
        // The first start removes the legacy file and takes its value of 12.
        Assert.False(File.Exists(legacy));
        Assert.Equal(12f, Plugin.Policy.KnockbackSpeed);
        Stop();

        File.WriteAllText(legacy, "[Knockback]\nKnockbackSpeed = 3\n");
        Start();
        // With the new file already present, a fresh legacy file is left in place and its 3 is
        // ignored, so the speed stays 12.
        Assert.True(File.Exists(legacy));
        Assert.Equal(12f, Plugin.Policy.KnockbackSpeed);
    }

    [Fact]
    public void ObsoleteKeysLeaveTheFile()
    {
        Start("[Dodge]\nDodgeHotkey = LeftAlt\n[Poise]\nEnemyPoiseMultiplier = 1.5\nBossPoise = 200\n"
            + "[HUD]\nShowPoiseBars = true\nPoiseBarColor = red\nTrainingFeedback = true\n");

        // Every Poise key and DodgeHotkey leave the saved file, while TrainingFeedback keeps its
        // value of true.
        Assert.DoesNotContain("Poise", Saved);
        Assert.DoesNotContain("DodgeHotkey", Saved);
        Assert.Contains("TrainingFeedback = true", Saved);
    }

    [Fact]
    public void OldDefaultsMoveOnceAndUserValuesStay()
    {
        Start("[Defense]\nPerfectBlockWindow = 0.15\nBlockCancelMode = Off\n[Knockback]\nBossKnockbackMultiplier = 0.15\n"
            + "[Integration]\nCombatClearDelaySeconds = 8\n[Camera]\nBowZoomFov = 52\nBowZoomDrawSpeed = 8\nBowZoomReleaseSpeed = 5\n");

        var settings = Plugin.Settings;
        // Old defaults become the new ones: window 0.15 to 0.25, Off to RecoveryOnly, boss
        // knockback 0.15 to 0.35, clear delay 8 to 4, and bow zoom 52/8/5 to 40/3/5; the file then
        // stores revision 2.
        Assert.Equal((0.25f, BlockCancelMode.RecoveryOnly, 0.35f, 4f), (settings.PerfectBlockWindow.Value, settings.BlockCancel.Value, settings.BossKnockbackMultiplier.Value, settings.CombatClearDelaySeconds.Value));
        Assert.Equal((40f, 3f, 5f), (settings.BowZoomFov.Value, settings.BowZoomDrawSpeed.Value, settings.BowZoomReleaseSpeed.Value));
        Assert.Contains("DefenseDefaultsRevision = 2", Saved);
        var chosen = Saved.Replace("PerfectBlockWindow = 0.25", "PerfectBlockWindow = 0.15");
        Stop();

        Start(chosen);
        // Revision 2 is now in the file, so setting the window back to 0.15 counts as the user's
        // choice and is kept.
        Assert.Equal(0.15f, Plugin.Settings.PerfectBlockWindow.Value);
    }

    [Fact]
    public void MigrationStepsChainFromTheStoredRevision()
    {
        // The window moves only when it holds the old default 0.15 and the stored revision is
        // below 2; 0.25 and 0.3 stay as they are.
        Assert.Equal(0.25f, DefenseDefaultsMigration.PerfectBlockWindow(0, 0.25f));
        Assert.Equal(0.25f, DefenseDefaultsMigration.PerfectBlockWindow(1, 0.15f));
        Assert.Equal(0.15f, DefenseDefaultsMigration.PerfectBlockWindow(2, 0.15f));
        Assert.Equal(0.3f, DefenseDefaultsMigration.PerfectBlockWindow(0, 0.3f));
        // For block cancel, Full moves to RecoveryOnly from revision 0 but stays from revision 1,
        // where Off moves instead; nothing moves at revision 2.
        Assert.Equal(BlockCancelMode.RecoveryOnly, DefenseDefaultsMigration.BlockCancel(0, BlockCancelMode.Full));
        Assert.Equal(BlockCancelMode.Full, DefenseDefaultsMigration.BlockCancel(1, BlockCancelMode.Full));
        Assert.Equal(BlockCancelMode.RecoveryOnly, DefenseDefaultsMigration.BlockCancel(1, BlockCancelMode.Off));
        Assert.Equal(BlockCancelMode.Off, DefenseDefaultsMigration.BlockCancel(2, BlockCancelMode.Off));
        Assert.Equal(0.2f, DefenseDefaultsMigration.BossKnockback(0, 0.2f));
    }

    [Fact]
    public void PresetsChangeTheEffectivePolicyAndCustomRestoresSavedValues()
    {
        // The Relaxed preset replaces the file's 0.3 window and 12 speed with its own 0.4 and 8,
        // and scales the block and bow stamina and the perfect-dodge refund.
        Start("[General]\nPolicyPreset = Relaxed\n[Defense]\nPerfectBlockWindow = 0.3\n[Knockback]\nKnockbackSpeed = 12\n");
        Assert.Equal((0.4f, 0.75f, 0.75f, 1.25f, 8f), (Plugin.Policy.PerfectBlockWindow, Plugin.Policy.BlockStaminaMultiplier,
            Plugin.Policy.BowStaminaMultiplier, Plugin.Policy.PerfectDodgeRefundMultiplier, Plugin.Policy.KnockbackSpeed));

        Plugin.Settings.Preset.Value = CombatPreset.Precise;
        Frame();
        Assert.Equal((0.15f, BlockCancelMode.Off, BowTrajectoryMode.Native, 0f), (Plugin.Policy.PerfectBlockWindow,
            Plugin.Policy.BlockCancel, Plugin.Policy.BowTrajectory, Plugin.Policy.MeleeCharacterRadiusBonus));
        Plugin.Settings.Preset.Value = CombatPreset.Standard;
        Frame();
        Assert.Equal((0.25f, 8f), (Plugin.Policy.PerfectBlockWindow, Plugin.Policy.KnockbackSpeed));
        Plugin.Settings.Preset.Value = CombatPreset.Custom;
        Frame();
        // Custom brings back the file's own 0.3 and 12 after the named presets replaced them.
        Assert.Equal((0.3f, 12f), (Plugin.Policy.PerfectBlockWindow, Plugin.Policy.KnockbackSpeed));
    }

    [Fact]
    public void NamedPresetsKeepOnlyEnabledFromTheCustomPolicy()
    {
        var custom = new CombatPolicy { Enabled = false, KnockbackSpeed = 3f };
        // Custom returns the very object it was given; a named preset keeps only Enabled (false)
        // from it and uses its own KnockbackSpeed of 8 instead of 3.
        Assert.Same(custom, CombatPresets.Apply(CombatPreset.Custom, custom));
        var relaxed = CombatPresets.Apply(CombatPreset.Relaxed, custom);
        Assert.False(relaxed.Enabled);
        Assert.Equal(8f, relaxed.KnockbackSpeed);
    }

    [Fact]
    public void ModCoreListsEachSettingWithItsScopeAndLiveInvariantValue()
    {
        var culture = CultureInfo.CurrentCulture;
        // Runs under German culture, whose decimal separator is a comma, so the listed values must
        // still read 0.25 and 0.4 with a point; the finally block restores the culture for the
        // other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Start();
            var settings = Core.Configuration.GetSettings(Plugin.ModuleId);
            var window = settings.Single(setting => setting.Key == "PerfectBlockWindow");
            Assert.Equal(("Defense", ConfigScope.ServerReplicated, "0.25"), (window.Section, window.Scope, window.Value));
            Plugin.Settings.PerfectBlockWindow.Value = 0.4f;
            // The entry was fetched before the change yet reports 0.4, so a listed value reads the
            // setting live.
            Assert.Equal("0.4", window.Value);
            Assert.Equal(ConfigScope.ClientLocal, settings.Single(setting => setting.Key == "TrainingFeedback").Scope);
            Assert.Equal(ConfigScope.DeveloperOnly, settings.Single(setting => setting.Key == "DebugLogging").Scope);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
