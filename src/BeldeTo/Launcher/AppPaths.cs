/*
 * Computes once the per-user locations under local application data: the launcher data folder, its
 * settings.json and its Logs folder. Nothing is created here.
 */
using System;
using System.IO;

namespace BeldeTo.Launcher;

public static class AppPaths
{
    public static readonly string DataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeldeTo", "Launcher");

    public static readonly string SettingsFile = Path.Combine(DataDirectory, "settings.json");

    public static readonly string LogDirectory = Path.Combine(DataDirectory, "Logs");
}
