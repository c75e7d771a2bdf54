/*
 * Declares one native Windows App Runtime call; PreserveSig hands back its int result rather than
 * throwing an exception.
 */
using System.Runtime.InteropServices;

namespace App.Interop
{
    internal static class WindowsAppRuntimeBootstrap
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", SetLastError = false, CharSet = CharSet.Unicode, PreserveSig = true, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
