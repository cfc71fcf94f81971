/*
 * Turns launch at sign-in on or off through a value in the current user's Run key that starts this
 * executable with the tray argument.
 */
using Microsoft.Win32;

namespace Garbenia.Services;

internal static class WindowsStartup
{
    internal const string Argument = "--start-in-tray";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static string Command => $"\"{Environment.ProcessPath}\" {Argument}";

    internal static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Enabled only when the stored value matches this exact quoted path and argument,
            // ignoring case; a value for another path reads as disabled and SetEnabled(true)
            // overwrites it.
            return string.Equals(key?.GetValue("Garbenia") as string, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static void SetEnabled(bool enable)
    {
        if (enable == Enabled)
            return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enable)
            key.SetValue("Garbenia", Command, RegistryValueKind.String);
        else
            key.DeleteValue("Garbenia", false);
    }
}
