namespace BeldeTo.Launcher;

public static class LauncherStrings
{
    /// <summary>
    /// Names the repair action, so a player with a missing client knows how to restore it.
    /// </summary>
    public const string ClientMissing = "ClassicUO/ClassicUO.exe was not found in the install folder. Use Verify files to repair the installation.";
}
