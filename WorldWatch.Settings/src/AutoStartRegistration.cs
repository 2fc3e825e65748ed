/*
 * Adds or removes a per-user Windows sign-in start entry that launches the given executable. The
 * entry is a named value under the current user's Run registry key.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WorldWatch.Settings;

[SupportedOSPlatform("windows")]
public static class AutoStartRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "WorldWatchWallpaper";

    public static void SetEnabled(bool enabled, string hostExecutablePath = "")
    {
        // Opened writable. If the key is absent it is created, so the write or delete below always
        // has a key to act on.
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, true) ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
        if (enabled && !string.IsNullOrWhiteSpace(hostExecutablePath))
        {
            // The path is wrapped in quotes so that a path containing spaces is run as a single
            // executable.
            runKey.SetValue(EntryName, $"\"{hostExecutablePath}\"");
            return;
        }

        // Disabling, or enabling with a blank path, removes the value. Passing false means no
        // exception is thrown when the value does not exist.
        runKey.DeleteValue(EntryName, false);
    }
}
