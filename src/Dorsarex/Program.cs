using System;
using System.Threading;
using Avalonia;

namespace Dorsarex;

public static class Program
{
    /// <summary>Set by a second launch to show the running window;
    /// null where named events don't exist.</summary>
    public static EventWaitHandle? ShowSignal { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        using var mutex = new Mutex(true, "Dorsarex", out var first);
        if (OperatingSystem.IsWindows())
            ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "DorsarexShow");
        if (!first)
        {
            ShowSignal?.Set();
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
