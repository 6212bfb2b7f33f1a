/*
 * Registers the program to start at sign-in with the --tray argument. On Windows this is a value
 * under the current user's Run key, and on Linux an autostart desktop file; other systems get
 * nothing. Each branch writes only when the stored command differs, so it can be called at every
 * launch and still follows the program if it moves.
 */
using System;
using System.IO;

namespace Dorsarex;

public static class Platform
{
    public static bool Linux => OperatingSystem.IsLinux();

    /// <summary>Starts the program at sign-in, windowless; written when
    /// missing or pointing elsewhere.</summary>
    public static void EnsureLoginItem()
    {
        // The path is quoted so that spaces in it survive.
        var command = $"\"{Environment.ProcessPath}\" --tray";
        if (OperatingSystem.IsWindows())
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (run.GetValue("Dorsarex") as string != command) run.SetValue("Dorsarex", command);
        }
        else if (Linux)
        {
            // XDG_CONFIG_HOME is used when set and non-empty, and ~/.config otherwise.
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x ? x
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            var file = Path.Combine(config, "autostart", "dorsarex.desktop");
            var entry = $"[Desktop Entry]\nType=Application\nName=Dorsarex\nExec={command}\nX-GNOME-Autostart-enabled=true\n";
            // The whole file text is compared, so any difference causes a rewrite.
            if (File.Exists(file) && File.ReadAllText(file) == entry) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, entry);
        }
    }
}
