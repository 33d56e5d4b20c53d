/*
 * Moves a config file from the legacy name to the current one before it is opened, then creates
 * the config file at the current name and attaches it to the plugin. MoveLegacy does nothing when
 * the current name already exists with exact casing or when no legacy file exists, and returns
 * true only after a move.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MELNOTO.ModCore.API;

namespace MELNOTO.BetterCombat
{
    internal static class ConfigFileMigration
    {
        internal const string CurrentFileName = "melnoto.bettercombat.cfg";
        internal const string LegacyFileName = "com.melnoto.bettercombat.cfg";

        internal static ConfigFile Open(BaseUnityPlugin plugin, string configDirectory,
            ManualLogSource log)
        {
            if (MoveLegacy(configDirectory))
                log?.LogInfo("Renamed legacy config " + LegacyFileName
                    + " to " + CurrentFileName + ".");
            // Attach immediately so Mod Core shares this single config file.
            return PluginConfigFiles.Attach(plugin, new ConfigFile(
                Path.Combine(configDirectory, CurrentFileName), true,
                plugin.Info.Metadata));
        }

        // A rename that only changes casing goes through a same-directory
        // marker file, so case-insensitive file systems still show the new name.
        internal static bool MoveLegacy(string configDirectory)
        {
            if (!Directory.Exists(configDirectory))
                Directory.CreateDirectory(configDirectory);
            // ExactPath compares names ordinally, so a file that differs only in casing does not
            // count as present even on a case-insensitive file system.
            if (ExactPath(configDirectory, CurrentFileName) != null) return false;
            var legacy = ExactPath(configDirectory, LegacyFileName);
            if (legacy == null) return false;
            var current = Path.Combine(configDirectory, CurrentFileName);
            // Paths that differ beyond casing are moved in one step.
            if (!string.Equals(legacy, current, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(legacy, current);
                return true;
            }
            var marker = current + ".rename-" + Guid.NewGuid().ToString("N") + ".tmp";
            File.Move(legacy, marker);
            try { File.Move(marker, current); }
            catch
            {
                // If the second move fails, the marker is renamed back to the legacy name before
                // the error is rethrown, so the config is not left under the temporary name.
                if (File.Exists(marker) && !File.Exists(legacy)) File.Move(marker, legacy);
                throw;
            }
            return true;
        }

        private static string ExactPath(string directory, string fileName)
        {
            // Only .cfg files directly in the directory are searched.
            return Directory.EnumerateFiles(directory, "*.cfg",
                    SearchOption.TopDirectoryOnly)
                .FirstOrDefault(path => string.Equals(Path.GetFileName(path), fileName,
                    StringComparison.Ordinal));
        }
    }
}
