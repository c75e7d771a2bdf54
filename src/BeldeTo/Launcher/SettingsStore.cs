/*
 * Loads and saves launcher settings as JSON. Load prefers the per-user file. Otherwise it takes
 * only GamePath from a settings.json beside the executable, or returns defaults. Any read or parse
 * error is logged, not thrown.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BeldeTo.Launcher;

public sealed class SettingsStore
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public LauncherSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                // A file holding the JSON literal null deserializes to null, which also falls back
                // to defaults.
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new LauncherSettings();
            }

            var bundledSettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");
            if (File.Exists(bundledSettingsFile))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(bundledSettingsFile));
                // The bundled file is used only if GamePath is present and not blank. Otherwise
                // Load falls through to defaults.
                if (document.RootElement.TryGetProperty("GamePath", out var gamePath) && !string.IsNullOrWhiteSpace(gamePath.GetString()))
                {
                    return new LauncherSettings { GamePath = gamePath.GetString()! };
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not load launcher settings.", ex);
        }

        return new LauncherSettings();
    }

    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var temporaryFile = AppPaths.SettingsFile + ".tmp";
        File.WriteAllText(temporaryFile, JsonSerializer.Serialize(settings, JsonOptions));
        // Writing the temporary file first means a failed write leaves the existing settings.json
        // untouched. Save does not catch errors, so callers see them.
        File.Move(temporaryFile, AppPaths.SettingsFile, true);
    }
}
