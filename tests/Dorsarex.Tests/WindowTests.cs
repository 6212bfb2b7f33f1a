/*
 * Checks that servers are grouped by subscription label and then "Local", and that choosing one
 * raises StateChanged once. The choice must also be saved, so a second window finds index 1 in the
 * subscription group and reports a selection.
 */
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Dorsarex.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task ChoosingAServerIsSavedAndShownByGroup()
    {
        var s = TestApp.FreshSettings();
        s.Subscriptions.Add(new SubEntry { Url = "http://sub.test/a", Label = "Sub", Servers = { new() { Name = "A" }, new() { Name = "B" } } });
        s.Local.Add(new ServerEntry { Name = "L" });
        s.Save();

        var window = new MainWindow();
        var changes = 0;
        window.StateChanged += () => changes++;
        Assert.Equal(new[] { "Sub", "Local" }, window.ServerGroups.ConvertAll(g => g.Title));
        Assert.False(window.HasSelection);

        await window.SelectServer("http://sub.test/a", 1);
        Assert.Equal(1, changes);
        Assert.Equal("B", window.ActiveName);
        // The local group, keyed by "", holds no selection, so it gives -1.
        Assert.Equal(-1, window.SelectedIndexIn(""));

        var again = new MainWindow();
        Assert.Equal(1, again.SelectedIndexIn("http://sub.test/a"));
        Assert.True(again.HasSelection);
    }
}
