/*
 * Appends timestamped lines to one log file per UTC day, named launcher-yyyyMMdd.log. A lock keeps
 * concurrent calls within this process from interleaving.
 */
using System;
using System.IO;

namespace BeldeTo.Launcher;

public static class AppLog
{
    private static readonly object Gate = new();

    private static string LogFile
    {
        get
        {
            Directory.CreateDirectory(AppPaths.LogDirectory);
            return Path.Combine(AppPaths.LogDirectory, $"launcher-{DateTime.UtcNow:yyyyMMdd}.log");
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception = null)
    {
        lock (Gate)
        {
            // A null exception interpolates as empty text, so the second newline is written only
            // when an exception is logged.
            File.AppendAllText(LogFile,
                $"{DateTimeOffset.UtcNow:O} [{level}] {message}{Environment.NewLine}{exception}{(exception is null ? "" : Environment.NewLine)}");
        }
    }
}
