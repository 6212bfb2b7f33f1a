using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dorsarex;

/// <summary>A group of servers: a subscription (key its URL) or Local (key "").</summary>
public record ServerGroup(string Key, string Title, List<string> Names);

public class MainWindow : Window
{
    private readonly Settings _settings = Settings.Load();
    private readonly TextBlock _status = new() { FontSize = 22, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _sign = new();
    private readonly Border _statusBox = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(16) };
    private readonly Button _power = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(12) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _groups = new() { Spacing = 12 };
    private readonly ContentControl _page = new();
    private readonly Control _connectionPage, _settingsPage;

    /// <summary>Raised whenever something the tray shows changes.</summary>
    public event Action? StateChanged;

    public bool IsRunning { get; private set; }
    public bool IsBusy { get; private set; }
    public string? SignText { get; private set; }

    public MainWindow()
    {
        Title = "Dorsarex";
        Width = 460;
        Height = 640;
        Background = Brush("CwBackground");

        _power.Click += async (_, _) => await TogglePower();
        _power.Background = Brush("CwPrimary");
        _statusBox.Child = new StackPanel { Spacing = 4, Children = { _status, _sign } };
        _connectionPage = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children = { _statusBox, _power, _message, _groups } };
        _settingsPage = new StackPanel { Margin = new Thickness(20), Spacing = 12 };

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(20, 12, 20, 0) };
        foreach (var (key, page) in new[] { ("navConnection", _connectionPage), ("settings", _settingsPage) })
        {
            var button = new Button { Content = Localizer.Translate(key) };
            button.Click += (_, _) => _page.Content = page;
            nav.Children.Add(button);
        }
        _page.Content = _connectionPage;
        Content = new DockPanel
        {
            Children = { nav, new ScrollViewer { Content = _page } },
        };
        DockPanel.SetDock(nav, Dock.Top);

        // Closing hides to the tray, unless the app is exiting.
        Closing += (_, e) =>
        {
            if (App.Exiting) return;
            e.Cancel = true;
            Hide();
        };
        Refresh();
    }

    private static IBrush? Brush(string key) =>
        Application.Current?.TryGetResource(key, null, out var value) == true ? value as IBrush : null;

    public List<ServerGroup> ServerGroups
    {
        get
        {
            var groups = _settings.Subscriptions
                .Select(e => new ServerGroup(e.Url, e.Label, e.Servers.Select(x => x.Name).ToList())).ToList();
            if (_settings.Local.Count > 0)
                groups.Add(new ServerGroup("", Localizer.Translate("local"), _settings.Local.Select(x => x.Name).ToList()));
            return groups;
        }
    }

    private List<ServerEntry> Servers(string groupKey) => groupKey == ""
        ? _settings.Local
        : _settings.Subscriptions.FirstOrDefault(e => e.Url == groupKey)?.Servers ?? new();

    private ServerEntry? Selected => _settings.SelectedServer == ""
        ? null
        : Servers(_settings.SelectedSub).FirstOrDefault(x => x.Name == _settings.SelectedServer);

    public int SelectedIndexIn(string groupKey) => groupKey == _settings.SelectedSub
        ? Servers(groupKey).FindIndex(x => x.Name == _settings.SelectedServer)
        : -1;

    public bool HasSelection => Selected != null;

    public string ActiveName => Selected?.Name ?? "";

    /// <summary>Chooses a server and saves the choice.</summary>
    public async Task SelectServer(string groupKey, int index)
    {
        var servers = Servers(groupKey);
        if (IsBusy || index < 0 || index >= servers.Count) return;
        _settings.SelectedSub = groupKey;
        _settings.SelectedServer = servers[index].Name;
        _settings.Save();
        Refresh();
        await Task.CompletedTask;
    }

    public async Task TogglePower()
    {
        await Task.CompletedTask;
    }

    /// <summary>Stops a running connection before the app exits.</summary>
    public async Task StopForExit()
    {
        await Task.CompletedTask;
    }

    private void Show(string text)
    {
        _message.Text = text;
    }

    /// <summary>Redraws the status and the servers, then tells the tray.</summary>
    private void Refresh()
    {
        _status.Text = IsRunning ? Localizer.Translate("connected") + ": " + ActiveName
            : Localizer.Translate(HasSelection ? "disconnected" : "noServer");
        _sign.Text = SignText;
        _sign.IsVisible = SignText != null;
        _statusBox.Background = Brush(IsRunning ? "CwSignGreen" : "CwSignGrey");
        _power.Content = Localizer.Translate(IsRunning ? "disconnect" : "connect");
        _power.IsEnabled = !IsBusy;

        _groups.Children.Clear();
        foreach (var group in ServerGroups)
        {
            var list = new StackPanel { Spacing = 4 };
            list.Children.Add(new TextBlock { Text = group.Title, FontWeight = FontWeight.SemiBold, Foreground = Brush("CwPrimaryLight") });
            int selected = SelectedIndexIn(group.Key);
            for (int i = 0; i < group.Names.Count; i++)
            {
                int index = i;
                var server = new Button
                {
                    Content = group.Names[i],
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = Brush(i == selected ? "CwPrimaryContainer" : "CwSurfaceVariant"),
                };
                server.Click += async (_, _) => await SelectServer(group.Key, index);
                list.Children.Add(server);
            }
            _groups.Children.Add(new Border
            {
                Background = Brush("CwSurface"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = list,
            });
        }
        StateChanged?.Invoke();
    }
}
