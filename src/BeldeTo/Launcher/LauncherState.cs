/*
 * Enumerates launcher states; Starting has value zero, so it is the default.
 */
namespace BeldeTo.Launcher
{
    public enum LauncherState
    {
        Starting,
        Checking,
        Downloading,
        WaitingForGame,
        Applying,
        Ready,
        Repairing,
        Failed,
        ServiceUnavailable
    }
}
