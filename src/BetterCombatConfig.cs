/*
 * Declares every BetterCombat setting on a BepInEx ConfigFile, tags each with a replication scope,
 * and turns the server-scoped ones into a CombatPolicy. The constructor first purges keys that are
 * no longer used. It then binds all current settings in a fixed order. Last, it runs a one-time
 * revision migration that rewrites a value only when it still equals a specific older value.
 * DefenseDefaultsMigration holds those per-setting rules as pure functions of the stored revision
 * and the current value. Callers read the typed entries directly, enumerate PolicyEntries or
 * RegisterMetadata for the scoped list, and call CreatePolicy for a preset-adjusted snapshot.
 */
namespace MELNOTO.BetterCombat;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using MELNOTO.ModCore.API;

/// <summary>
/// Each method returns a new value only when the current one matches a specific older value (floats
/// within 0.0001) and the stored revision is low enough; any other value comes back unchanged, so
/// edited settings survive.
/// </summary>
internal static class DefenseDefaultsMigration
{
    /// <summary>
    /// Written back to the file after migrating; a stored revision at or above this skips migration
    /// entirely, and files stamped lower run every rule whose revision test they fail.
    /// </summary>
    internal const int CurrentRevision = 2;

    /// <summary>
    /// Two chained steps. At revision 0 the first step turns 0.25 into 0.15, and the second then
    /// turns 0.15 back into 0.25, so for revision 0 or 1 both 0.15 and 0.25 end as 0.25. Example:
    /// revision 1 with 0.15 skips the first step and returns 0.25; 0.3 returns 0.3.
    /// </summary>
    internal static float PerfectBlockWindow(int revision, float current)
    {
        // Compared with a tolerance rather than ==, so a float read back from the file still
        // matches.
        if (revision < 1 && System.Math.Abs(current - 0.25f) < 0.0001f) current = 0.15f;
        return revision < 2 && System.Math.Abs(current - 0.15f) < 0.0001f ? 0.25f : current;
    }

    /// <summary>
    /// Also chained: at revision 0, Full becomes Off and then Off becomes RecoveryOnly, so Full and
    /// Off both end as RecoveryOnly; at revision 1 only Off changes and Full is kept.
    /// </summary>
    internal static BlockCancelMode BlockCancel(int revision, BlockCancelMode current)
    {
        if (revision < 1 && current == BlockCancelMode.Full) current = BlockCancelMode.Off;
        return revision < 2 && current == BlockCancelMode.Off ? BlockCancelMode.RecoveryOnly : current;
    }

    /// <summary>
    /// Example: revision 1 with 0.15 returns 0.35, while revision 1 with 0.2 or revision 2 with
    /// 0.15 returns the input unchanged.
    /// </summary>
    internal static float BossKnockback(int revision, float current)
        => revision < 2 && System.Math.Abs(current - 0.15f) < 0.0001f ? 0.35f : current;

    internal static float CombatClearDelay(int revision, float current)
        => revision < 2 && System.Math.Abs(current - 8f) < 0.0001f ? 4f : current;

    internal static float BowZoomFov(int revision, float current)
        => revision < 2 && System.Math.Abs(current - 52f) < 0.0001f ? 40f : current;

    internal static float BowZoomDrawSpeed(int revision, float current)
        => revision < 2 && System.Math.Abs(current - 8f) < 0.0001f ? 3f : current;

    /// <summary>
    /// The replacement speeds 3 and 2, like every other replacement here, lie inside the range the
    /// matching entry declares.
    /// </summary>
    internal static float BowZoomReleaseSpeed(int revision, float current)
        => revision < 2 && System.Math.Abs(current - 14f) < 0.0001f ? 2f : current;
}

/// <summary>
/// Constructing it writes to the file: obsolete keys are removed and the migration marker is
/// stamped, and each of these steps may save the file.
/// </summary>
internal sealed class BetterCombatConfig
{
    private readonly ConfigFile _file;
    /// <summary>
    /// Every bound entry paired with its scope, in binding order; the Server, Local and Developer
    /// helpers append here, and PolicyEntries and RegisterMetadata read it back in that same order.
    /// </summary>
    private readonly List<System.Tuple<ConfigEntryBase, ConfigScope>> _entries = new List<System.Tuple<ConfigEntryBase, ConfigScope>>();

    internal BetterCombatConfig(ConfigFile file)
    {
        _file = file;
        // Runs first, so the obsolete keys are dropped before any current setting is bound.
        RemoveObsoleteSettings();
        // Server helpers tag entries ServerReplicated, which feeds PolicyEntries; the Range
        // variants attach an AcceptableValueRange so BepInEx keeps the value between min and max.
        Enabled = Server("General", "Enabled", true, "Master switch for BetterCombat gameplay changes.");
        Preset = Server("General", "PolicyPreset", CombatPreset.Custom, "Custom uses saved settings. Standard uses current defaults. Relaxed widens perfect blocks and reduces stamina costs; Precise narrows blocks and uses native bow trajectories. Switching presets preserves all custom values.");
        TrainingFeedback = Local("HUD", "TrainingFeedback", false, "Show local perfect-block timing and perfect-dodge feedback during gameplay.");
        PerfectBlockWindow = ServerRange("Defense", "PerfectBlockWindow", 0.25f, 0.05f, 1f, "Seconds after raising a block that count as a perfect block. The default 0.25 matches Valheim.");
        BlockStaminaMultiplier = ServerRange("Defense", "BlockStaminaMultiplier", 1f, 0f, 5f, "Normal block stamina cost multiplier.");
        PerfectBlockStaminaMultiplier = ServerRange("Defense", "PerfectBlockStaminaMultiplier", 1f, 0f, 5f, "Perfect block stamina cost multiplier.");
        BlockCancel = Server("Defense", "BlockCancelMode", BlockCancelMode.RecoveryOnly, "Off never interrupts attacks; RecoveryOnly requires a fresh block press after the hit commits and cancels only recovery; Full cancels wind-up or recovery immediately. Completed hits and projectiles are never reversed.");
        InstantBlockFacing = Server("Defense", "InstantBlockFacing", true, "Immediately face horizontal camera aim while blocking instead of using Valheim's slow combat turn.");
        PlayerKnockbackMultiplier = ServerRange("Knockback", "PlayerKnockbackMultiplier", 0.35f, 0f, 2f, "Multiplier for knockback received by players before the duration cap is applied.");
        EnemyKnockbackMultiplier = ServerRange("Knockback", "EnemyKnockbackMultiplier", 0.65f, 0f, 2f, "Multiplier for knockback received by ordinary enemies before the duration cap is applied.");
        BossKnockbackMultiplier = ServerRange("Knockback", "BossKnockbackMultiplier", 0.35f, 0f, 2f, "Multiplier for knockback received by bosses before the duration cap is applied.");
        KnockbackSpeed = ServerRange("Knockback", "KnockbackSpeed", 8f, 0f, 20f, "Horizontal push speed while knockback is active. Valheim normally forces 20.");
        KnockbackDurationLimit = ServerRange("Knockback", "KnockbackDurationLimit", 0.25f, 0f, 1f, "Maximum seconds a single combat push can remain active. At defaults, displacement is about two metres.");
        DodgeStaminaMultiplier = ServerRange("Defense", "DodgeStaminaMultiplier", 1f, 0f, 5f, "Dodge stamina cost multiplier.");
        PerfectDodgeRefundMultiplier = ServerRange("Defense", "PerfectDodgeRefundMultiplier", 1f, 0f, 5f, "Multiplier for Valheim's native perfect-dodge stamina refund.");
        MeleeStaminaMultiplier = ServerRange("Offense", "MeleeStaminaMultiplier", 1f, 0f, 5f, "Attack stamina multiplier for ordinary melee weapons.");
        BowStaminaMultiplier = ServerRange("Offense", "BowStaminaMultiplier", 1f, 0f, 5f, "Attack stamina multiplier for bows and crossbows.");
        SpearStaminaMultiplier = ServerRange("Offense", "SpearStaminaMultiplier", 1f, 0f, 5f, "Attack stamina multiplier for spear melee and thrown attacks.");
        MeleeVerticalAngle = ServerRange("Targeting", "MeleeVerticalAngle", 55f, 0f, 89f, "Maximum vertical angle in degrees for player melee aim correction.");
        MeleeCharacterRadiusBonus = ServerRange("Targeting", "MeleeCharacterRadiusBonus", 0.08f, 0f, 1f, "Extra character-only melee trace radius, improving hits on slopes without hitting through walls.");
        BowTrajectory = Server("Projectiles", "BowTrajectoryMode", BowTrajectoryMode.Progressive, "Native preserves Valheim bow ballistics. Progressive adds a tier-preserving velocity bonus, stronger gravity, and a small aim lift while retaining the native draw curve and bow progression.");
        ProgressiveBowVelocityBonus = ServerRange("Projectiles", "ProgressiveBowVelocityBonus", 10f, 0f, 50f, "Velocity added to a draw bow's native full-draw maximum in Progressive mode. Native bow differences are retained.");
        ProgressiveBowGravityMultiplier = ServerRange("Projectiles", "ProgressiveBowGravityMultiplier", 2.75f, 0f, 4f, "Additional arrow gravity multiplier in Progressive mode, applied before BowGravityMultiplier.");
        ProgressiveBowAimElevation = ServerRange("Projectiles", "ProgressiveBowAimElevation", 0.05f, -0.2f, 0.2f, "Small normalized world-up aim correction in Progressive mode. The default is 0.05.");
        BowVelocityMultiplier = ServerRange("Projectiles", "BowVelocityMultiplier", 1f, 0.25f, 4f, "Final bow and crossbow projectile velocity multiplier, applied after the selected trajectory mode.");
        BowGravityMultiplier = ServerRange("Projectiles", "BowGravityMultiplier", 1f, 0f, 4f, "Final bow and crossbow projectile gravity multiplier, applied after the selected trajectory mode.");
        SpearVelocityMultiplier = ServerRange("Projectiles", "SpearVelocityMultiplier", 1f, 0.25f, 4f, "Thrown spear velocity multiplier.");
        SpearGravityMultiplier = ServerRange("Projectiles", "SpearGravityMultiplier", 1f, 0f, 4f, "Thrown spear gravity multiplier.");
        ArrowRecoveryChance = ServerRange("Projectiles", "ArrowRecoveryChance", 0.25f, 0f, 1f, "Chance for a physical arrow or bolt to drop on impact. Recovery is decided by the projectile owner.");
        CombatClearDelaySeconds = ServerRange("Integration", "CombatClearDelaySeconds", 4f, 0f, 60f, "Seconds without hostile contact before Mod Core reports the player out of combat.");
        // Key bindings, equipment and camera settings are ClientLocal: they stay out of
        // PolicyEntries and are never copied into CreatePolicy.
        BowDrawCancelHotkey = Local("Archery", "BowDrawCancelHotkey", new KeyboardShortcut(UnityEngine.KeyCode.E), "Local key that safely cancels an active draw-bow attack before the arrow fires. Set to None to disable.");
        AutoEquipShield = Local("Equipment", "AutoEquipShieldWithOneHandedWeapon", true, "Automatically equip the last used usable shield, or the first usable shield in inventory, after equipping a one-handed weapon into an empty off hand.");
        RestoreWeaponsAfterSwimming = Local("Equipment", "RestoreWeaponsAfterSwimming", true, "Remember native hand items hidden for swimming and retry equipping those exact inventory items after returning to ground.");
        BowZoom = Local("Camera", "BowZoom", BowZoomMode.WhileDrawing, "Off, WhileDrawing, or WhileEquipped. This is visual and never server-authoritative.");
        BowZoomFov = LocalRange("Camera", "BowZoomFov", 40f, 30f, 80f, "Camera field of view while bow zoom is active.");
        BowZoomDrawSpeed = LocalRange("Camera", "BowZoomDrawSpeed", 3f, 1f, 30f, "Zoom-in interpolation speed while an arrow is nocked/drawing.");
        BowZoomReleaseSpeed = LocalRange("Camera", "BowZoomReleaseSpeed", 2f, 1f, 30f, "Zoom-out interpolation speed after firing, cancelling, or putting the bow away.");
        // DeveloperOnly: it is still registered through RegisterMetadata but is excluded from
        // PolicyEntries and the policy.
        DebugLogging = Developer("Diagnostics", "DebugLogging", false, "Enable verbose BetterCombat diagnostics.");
        // Must follow every bind, because it reads and assigns the properties set above; called
        // earlier, those would still be null.
        ApplyDefaultMigrations();
    }

    internal ConfigFile File => _file;
    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<CombatPreset> Preset { get; }
    internal ConfigEntry<bool> TrainingFeedback { get; }
    internal ConfigEntry<float> PerfectBlockWindow { get; }
    internal ConfigEntry<float> BlockStaminaMultiplier { get; }
    internal ConfigEntry<float> PerfectBlockStaminaMultiplier { get; }
    internal ConfigEntry<BlockCancelMode> BlockCancel { get; }
    internal ConfigEntry<bool> InstantBlockFacing { get; }
    internal ConfigEntry<float> PlayerKnockbackMultiplier { get; }
    internal ConfigEntry<float> EnemyKnockbackMultiplier { get; }
    internal ConfigEntry<float> BossKnockbackMultiplier { get; }
    internal ConfigEntry<float> KnockbackSpeed { get; }
    internal ConfigEntry<float> KnockbackDurationLimit { get; }
    internal ConfigEntry<float> DodgeStaminaMultiplier { get; }
    internal ConfigEntry<float> PerfectDodgeRefundMultiplier { get; }
    internal ConfigEntry<float> MeleeStaminaMultiplier { get; }
    internal ConfigEntry<float> BowStaminaMultiplier { get; }
    internal ConfigEntry<float> SpearStaminaMultiplier { get; }
    internal ConfigEntry<float> MeleeVerticalAngle { get; }
    internal ConfigEntry<float> MeleeCharacterRadiusBonus { get; }
    internal ConfigEntry<BowTrajectoryMode> BowTrajectory { get; }
    internal ConfigEntry<float> ProgressiveBowVelocityBonus { get; }
    internal ConfigEntry<float> ProgressiveBowGravityMultiplier { get; }
    internal ConfigEntry<float> ProgressiveBowAimElevation { get; }
    internal ConfigEntry<float> BowVelocityMultiplier { get; }
    internal ConfigEntry<float> BowGravityMultiplier { get; }
    internal ConfigEntry<float> SpearVelocityMultiplier { get; }
    internal ConfigEntry<float> SpearGravityMultiplier { get; }
    internal ConfigEntry<float> ArrowRecoveryChance { get; }
    internal ConfigEntry<float> CombatClearDelaySeconds { get; }
    internal ConfigEntry<KeyboardShortcut> BowDrawCancelHotkey { get; }
    internal ConfigEntry<bool> AutoEquipShield { get; }
    internal ConfigEntry<bool> RestoreWeaponsAfterSwimming { get; }
    internal ConfigEntry<BowZoomMode> BowZoom { get; }
    internal ConfigEntry<float> BowZoomFov { get; }
    internal ConfigEntry<float> BowZoomDrawSpeed { get; }
    internal ConfigEntry<float> BowZoomReleaseSpeed { get; }
    internal ConfigEntry<bool> DebugLogging { get; }
    /// <summary>
    /// Lazily filters _entries to ServerReplicated items in binding order; each enumeration walks
    /// the list again, so it reflects whatever was bound at that time.
    /// </summary>
    internal IEnumerable<ConfigEntryBase> PolicyEntries
    {
        get
        {
            foreach(var entry in _entries)
                if(entry.Item2 == ConfigScope.ServerReplicated) yield return entry.Item1;
        }
    }

    private void ApplyDefaultMigrations()
    {
        // The marker binds with default 0, so a file that never stored it, including a new one,
        // counts as revision 0 and runs every rule. Current defaults come out unchanged, since
        // none equals an old trigger value except the block window, whose rules map 0.25 back to
        // 0.25.
        var revision = _file.Bind("Migration", "DefenseDefaultsRevision", 0, "Internal one-time migration marker for Better Combat defaults.");
        // Already at or past CurrentRevision: nothing is read or written, so later edits to these
        // settings are not overridden again.
        if (revision.Value >= DefenseDefaultsMigration.CurrentRevision) return;
        // Each rule receives the stored revision rather than CurrentRevision, so it applies only
        // the steps that revision still lacks.
        PerfectBlockWindow.Value = DefenseDefaultsMigration.PerfectBlockWindow(revision.Value, PerfectBlockWindow.Value);
        BlockCancel.Value = DefenseDefaultsMigration.BlockCancel(revision.Value, BlockCancel.Value);
        BossKnockbackMultiplier.Value = DefenseDefaultsMigration.BossKnockback(revision.Value, BossKnockbackMultiplier.Value);
        CombatClearDelaySeconds.Value = DefenseDefaultsMigration.CombatClearDelay(revision.Value, CombatClearDelaySeconds.Value);
        BowZoomFov.Value = DefenseDefaultsMigration.BowZoomFov(revision.Value, BowZoomFov.Value);
        BowZoomDrawSpeed.Value = DefenseDefaultsMigration.BowZoomDrawSpeed(revision.Value, BowZoomDrawSpeed.Value);
        BowZoomReleaseSpeed.Value = DefenseDefaultsMigration.BowZoomReleaseSpeed(revision.Value, BowZoomReleaseSpeed.Value);
        // The marker is stamped only after every rule has run, and one Save then persists the
        // migrated values together with the marker.
        revision.Value = DefenseDefaultsMigration.CurrentRevision;
        _file.Save();
    }

    /// <summary>
    /// Iterator: nothing is registered until the caller enumerates it, and the caller owns each
    /// returned IDisposable. The value getter reads BoxedValue at call time and formats with
    /// InvariantCulture, so 0.25 reports as "0.25" under any locale.
    /// </summary>
    internal IEnumerable<System.IDisposable> RegisterMetadata(ICoreServices services, ModuleId owner)
    {
        foreach(var item in _entries)
        {
            // Declared inside the loop body, so each lambda captures its own entry instead of the
            // last one.
            var entry = item.Item1;
            yield return services.Configuration.Register(new ConfigSettingDescriptor(owner, entry.Definition.Section, entry.Definition.Key, item.Item2, () => System.Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture), 1));
        }
    }

    /// <summary>
    /// Copies the current value of every server policy setting into a fresh CombatPolicy, then
    /// passes it with the selected preset to CombatPresets.Apply, whose result is returned. The
    /// snapshot does not follow later edits; call again after settings change.
    /// </summary>
    internal CombatPolicy CreatePolicy()
    {
        var custom = new CombatPolicy{Enabled = Enabled.Value,PerfectBlockWindow = PerfectBlockWindow.Value,BlockStaminaMultiplier = BlockStaminaMultiplier.Value,PerfectBlockStaminaMultiplier = PerfectBlockStaminaMultiplier.Value,BlockCancel = BlockCancel.Value,InstantBlockFacing = InstantBlockFacing.Value,PlayerKnockbackMultiplier = PlayerKnockbackMultiplier.Value,EnemyKnockbackMultiplier = EnemyKnockbackMultiplier.Value,BossKnockbackMultiplier = BossKnockbackMultiplier.Value,KnockbackSpeed = KnockbackSpeed.Value,KnockbackDurationLimit = KnockbackDurationLimit.Value,DodgeStaminaMultiplier = DodgeStaminaMultiplier.Value,PerfectDodgeRefundMultiplier = PerfectDodgeRefundMultiplier.Value,MeleeStaminaMultiplier = MeleeStaminaMultiplier.Value,BowStaminaMultiplier = BowStaminaMultiplier.Value,SpearStaminaMultiplier = SpearStaminaMultiplier.Value,MeleeVerticalAngle = MeleeVerticalAngle.Value,MeleeCharacterRadiusBonus = MeleeCharacterRadiusBonus.Value,BowTrajectory = BowTrajectory.Value,ProgressiveBowVelocityBonus = ProgressiveBowVelocityBonus.Value,ProgressiveBowGravityMultiplier = ProgressiveBowGravityMultiplier.Value,ProgressiveBowAimElevation = ProgressiveBowAimElevation.Value,BowVelocityMultiplier = BowVelocityMultiplier.Value,BowGravityMultiplier = BowGravityMultiplier.Value,SpearVelocityMultiplier = SpearVelocityMultiplier.Value,SpearGravityMultiplier = SpearGravityMultiplier.Value,ArrowRecoveryChance = ArrowRecoveryChance.Value,CombatClearDelaySeconds = CombatClearDelaySeconds.Value};
        return CombatPresets.Apply(Preset.Value, custom);
    }
    private ConfigEntry<T> Server<T>(string section, string key, T value, string description) => Add(_file.Bind(section, key, value, description), ConfigScope.ServerReplicated);
    private ConfigEntry<float> ServerRange(string section, string key, float value, float min, float max, string description) => Add(_file.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max))), ConfigScope.ServerReplicated);
    private ConfigEntry<T> Local<T>(string section, string key, T value, string description) => Add(_file.Bind(section, key, value, description), ConfigScope.ClientLocal);
    private ConfigEntry<float> LocalRange(string section, string key, float value, float min, float max, string description) => Add(_file.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max))), ConfigScope.ClientLocal);
    private ConfigEntry<T> Developer<T>(string section, string key, T value, string description) => Add(_file.Bind(section, key, value, description), ConfigScope.DeveloperOnly);
    /// <summary>
    /// Returns the entry it received, so each helper can bind, record the scope and hand the entry
    /// to its property in one expression.
    /// </summary>
    private ConfigEntry<T> Add<T>(ConfigEntry<T> entry, ConfigScope scope) { _entries.Add(System.Tuple.Create((ConfigEntryBase)entry, scope)); return entry; }
    private void RemoveObsoleteSettings()
    {
        var removed = false;
        foreach(var definition in new[]{new ConfigDefinition("Dodge", "DodgeHotkey"), new ConfigDefinition("Poise", "EnemyPoiseMultiplier"), new ConfigDefinition("Poise", "BossPoise"), new ConfigDefinition("Poise", "BossPoiseHealthFactor"), new ConfigDefinition("HUD", "ShowPoiseBars"), new ConfigDefinition("HUD", "PoiseBarHeight"), new ConfigDefinition("HUD", "PoiseBarColor"), new ConfigDefinition("HUD", "PoiseBreakColor"), new ConfigDefinition("HUD", "PoiseFadeSeconds")})
        {
            // Binding first makes each definition a registered entry so Remove can find and drop
            // it; binding as string accepts whatever text was stored under that key.
            _file.Bind(definition.Section, definition.Key, string.Empty);
            removed |= _file.Remove(definition);
        }
        // Save rewrites the file without the removed keys; it runs when any Remove call reported
        // true.
        if(removed) _file.Save();
    }
}
