/*
 * Entry point that wires the module into the core framework and the game. Awake opens the config,
 * requires the core services, registers the module, its settings, namespaces and rule pipelines,
 * builds the starting policy, creates the runtime and applies Harmony patches, in that order; any
 * failure marks the module failed, runs Shutdown and rethrows. Update polls bow input and ticks
 * the runtime each frame with unscaled time. Shutdown, reached from OnDestroy or a failed Awake,
 * undoes these steps in reverse and clears the static accessors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(ModCoreGuid, "0.5.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.melnoto.bettercombat";
        public const string PluginName = "Better Combat";
        public const string PluginVersion = "0.5.5";
        public const string ModCoreGuid = "com.melnoto.modcore";
        public static readonly ModuleId ModuleId = new ModuleId("bettercombat");
        public const int ProtocolVersion = 8;
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static BetterCombatConfig Settings { get; private set; }
        /// <summary>
        /// Shared current policy read across the module; CombatNetwork replaces it, and until Awake
        /// it holds the defaults.
        /// </summary>
        internal static CombatPolicy Policy { get; set; } = new CombatPolicy();
        internal static ICoreServices Core { get; private set; }
        /// <summary>
        /// Everything added here is disposed by Shutdown in reverse order.
        /// </summary>
        private readonly List<IDisposable> _registrations = new List<IDisposable>();
        /// <summary>
        /// Null before Awake creates the runtime and after Shutdown.
        /// </summary>
        internal static BetterCombatRuntime Runtime => Instance?._runtime;
        private Harmony _harmony;
        private BetterCombatRuntime _runtime;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The config is opened before the core check, so Settings exists even if
            // initialization later fails.
            Settings = new BetterCombatConfig(ConfigFileMigration.Open(
                this, Paths.ConfigPath, Logger));
            try
            {
                if (!ModCoreApi.IsAvailable)
                    throw new InvalidOperationException("ModCore did not initialize before Better Combat.");
                Core = ModCoreApi.Services;
                RegisterWithCore();
                // The local settings give the starting policy until a network policy replaces it.
                Policy = Settings.CreatePolicy();
                // The runtime is given the same registration list that Shutdown disposes.
                _runtime = new BetterCombatRuntime(Core, Settings, _registrations);
                _harmony = new Harmony(PluginGuid);
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                Core.Modules.SetState(ModuleId, ModuleRuntimeState.Active, "Combat hooks and protocol ready.");
                // Compatibility for mods checking the vanilla runtime flag.
                Game.isModded = true;
                Logger.LogInfo($"{PluginName} {PluginVersion} loaded; server policy schema {CombatPolicy.SchemaVersion}, protocol {ProtocolVersion}.");
            }
            catch (Exception error)
            {
                Logger.LogError($"{PluginName} failed to initialize safely: {error}");
                // Core stays null when the core API was unavailable, so no state is reported then.
                if (Core != null) Core.Modules.SetState(ModuleId, ModuleRuntimeState.Failed, error.Message);
                Shutdown();
                throw;
            }
        }

        private void Update()
        {
            MELNOTO.BetterCombat.Patches.BowDrawCancelInput.Poll();
            _runtime?.Tick(Time.unscaledTimeAsDouble);
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void RegisterWithCore()
        {
            // A version string that does not parse stops initialization through Awake's catch.
            if (!SemanticVersion.TryParse(PluginVersion, out var version))
                throw new InvalidOperationException("Better Combat has invalid release version metadata.");
            _registrations.Add(Core.Modules.Register(new ModuleDescriptor(
                ModuleId, PluginGuid, PluginName, version,
                ProtocolVersion,
                ModuleSide.Both, ModuleRequirement.Both, 0)));
            foreach (var registration in Settings.RegisterMetadata(Core, ModuleId))
                _registrations.Add(registration);
            _registrations.Add(Core.Namespaces.Register(ModuleId,
                NamespaceKind.EventType, "melnoto.bc.", 1));
            _registrations.Add(Core.Namespaces.Register(ModuleId,
                NamespaceKind.ProtocolFamily, "melnoto.bc.net.", 1));
            _registrations.Add(Core.Namespaces.Register(ModuleId,
                NamespaceKind.Metric, "melnoto.bc.", 1));
            // Ensure the combat rule pipelines exist.
            Core.Rules.GetDamagePipeline();
            Core.Rules.GetBlockPipeline();
            Core.Rules.GetDeathPipeline();
            Core.Rules.GetDurabilityPipeline();
            Core.Rules.GetSkillGainPipeline();
        }

        private void Shutdown()
        {
            MELNOTO.BetterCombat.Patches.BowDrawCancelInput.Reset();
            _harmony?.UnpatchAll(PluginGuid);
            _harmony = null;
            _runtime?.Dispose();
            _runtime = null;
            // Each disposal is guarded so one failure is logged and the rest still run.
            for (var index = _registrations.Count - 1; index >= 0; index--)
            {
                try { _registrations[index].Dispose(); }
                catch (Exception error) { Logger?.LogWarning("Registration cleanup failed: " + error.Message); }
            }
            _registrations.Clear();
            // Metrics are removed for this module id after its registrations are released.
            if (Core != null) Core.Metrics.RemoveOwner(ModuleId);
            Core = null;
            Settings = null;
            Log = null;
            Instance = null;
        }

        internal static void Debug(string message)
        {
            // Writes only when settings exist and debug logging is on; after Shutdown both
            // Settings and Log are null, so calls do nothing.
            if (Settings != null && Settings.DebugLogging.Value) Log?.LogDebug(message);
        }
    }
}
