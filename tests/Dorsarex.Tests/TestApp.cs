/*
 * Makes TestApp the headless Avalonia app for all tests and runs tests one at a time, because
 * tests set the static Settings.FilePath and Service.PipeName.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using Dorsarex;

[assembly: AvaloniaTestApplication(typeof(Dorsarex.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dorsarex.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Points the settings at a new file of its own.</summary>
    public static Settings FreshSettings()
    {
        // Each call uses a new GUID folder, so no test reads settings that another test saved.
        Settings.FilePath = Path.Combine(Path.GetTempPath(), "dorsarex-test-" + Guid.NewGuid().ToString("N"), "settings.json");
        return new Settings();
    }
}
