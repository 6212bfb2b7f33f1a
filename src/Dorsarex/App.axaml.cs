/*
 * Runs the app's tray-based lifetime around a single main window: the process ends only through an
 * explicit shutdown, either ExitForUpdate or the tray's Exit item. Each window StateChanged event
 * rebuilds the tray's icon, tooltip and menu from the window's current state. A key string of
 * every shown value lets unchanged states skip the rebuild. A background thread waits on
 * Program.ShowSignal and brings the window forward, with all window work posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Dorsarex;

public class App : Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private MainWindow? _window;
    private TrayIcon? _tray;
    private WindowIcon? _iconOn;
    private WindowIcon? _iconOff;
    /// <summary>
    /// Last menu key built; every real key contains '|', so the first UpdateTray never matches this
    /// empty start value and always builds the menu.
    /// </summary>
    private string _menuKey = "";

    /// <summary>Set before shutting down.</summary>
    public static bool Exiting { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Shuts the process down for an update, without waiting
    /// for the connection to stop first.</summary>
    public void ExitForUpdate()
    {
        // The static flag makes both exit paths one-shot, so a repeated request while shutting
        // down returns at once.
        if (Exiting) return;
        Exiting = true;
        if (_tray != null) _tray.IsVisible = false;
        _window?.Hide();
        _desktop?.Shutdown(0);
    }

    /// <summary>
    /// Unlike ExitForUpdate, this hides the UI first and then awaits the window's StopForExit
    /// before shutting down; async void fits its use as a fire-and-forget menu handler.
    /// </summary>
    private async void Exit()
    {
        if (Exiting) return;
        Exiting = true;
        if (_tray != null) _tray.IsVisible = false;
        _window?.Hide();
        if (_window != null) await _window.StopForExit();
        _desktop?.Shutdown(0);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;

            // Exit only through an explicit shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Loaded once; UpdateTray swaps the tray between these two by IsRunning.
            _iconOn = LoadIcon("dorsarex.ico");
            _iconOff = LoadIcon("tray-off.ico");

            Platform.EnsureLoginItem();

            _window = new MainWindow();
            // Events fired before the tray exists return early in UpdateTray, so the explicit
            // UpdateTray call below builds the first menu.
            _window.StateChanged += UpdateTray;
            // X11 takes the running window's own icon for the taskbar and
            // task switcher.
            if (Platform.Linux) _window.Icon = _iconOn;

            _tray = new TrayIcon
            {
                Icon = _iconOff,
                ToolTipText = "Dorsarex",
                Menu = new NativeMenu(),
            };
            _tray.Clicked += (_, _) => ShowWindow();
            TrayIcon.SetIcons(this, [_tray]);

            UpdateTray();

            // Started with --tray, it starts windowless.
            if (!(desktop.Args ?? []).Contains("--tray")) ShowWindow();

            // Another launch asks to be shown.
            var signal = Program.ShowSignal;
            // With no signal there is no listener thread; the thread is a background one, so it
            // never keeps the process alive.
            if (signal != null)
            {
                new Thread(() =>
                {
                    while (signal.WaitOne()) ShowWindow();
                })
                { IsBackground = true }.Start();
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static WindowIcon LoadIcon(string name)
    {
        return new WindowIcon(AssetLoader.Open(new Uri("avares://Dorsarex/Assets/" + name)));
    }

    private void ShowWindow()
    {
        // Posting lets callers on any thread, such as the signal listener, use this method.
        Dispatcher.UIThread.Post(() =>
        {
            if (_window == null) return;
            if (!_window.IsVisible) _window.Show();
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            // Pull it above other apps for a moment (the usual alert
            // trick), then let it sit with them.
            _window.Topmost = true;
            _window.Activate();
            _window.Topmost = false;
        });
    }

    /// <summary>Rebuilds the tray menu when the window's state changes,
    /// unless nothing it shows has changed.</summary>
    private void UpdateTray()
    {
        if (_tray == null || _window == null) return;
        var window = _window;
        var groups = window.ServerGroups;
        // The sign is shown only while running and never as the "…" placeholder.
        string? sign = window.IsRunning && window.SignText is { } s && s != "…" ? s : null;
        // Example: running, not busy, active "A", no sign, one group "g1" titled "T" with index 0
        // selected and names x, y gives "True|False|A||g1|T|0|x|y".
        var key = $"{window.IsRunning}|{window.IsBusy}|{window.ActiveName}|{sign}|"
            + string.Join("\n", groups.Select(g => $"{g.Key}|{g.Title}|{window.SelectedIndexIn(g.Key)}|"
                + string.Join("|", g.Names)));
        if (key == _menuKey) return;
        _menuKey = key;

        var state = (window.IsRunning ? Localizer.Translate("connected") + ": " + window.ActiveName : Localizer.Translate("disconnected"))
            + (sign != null ? " · " + sign : "");
        _tray.Icon = window.IsRunning ? _iconOn : _iconOff;
        var tip = "Dorsarex — " + state;
        // Tooltips longer than 120 characters are cut to their first 120.
        _tray.ToolTipText = tip.Length > 120 ? tip[..120] : tip;

        // The existing menu is reused and emptied, so the tray keeps the same menu object.
        var menu = _tray.Menu ??= new NativeMenu();
        menu.Items.Clear();
        menu.Items.Add(new NativeMenuItem(state) { IsEnabled = false });
        menu.Items.Add(new NativeMenuItemSeparator());

        var toggle = new NativeMenuItem(Localizer.Translate(window.IsRunning ? "disconnect" : "connect"))
        {
            IsEnabled = !window.IsBusy && (window.IsRunning || window.HasSelection),
        };
        toggle.Click += (_, _) => window.TogglePower();
        menu.Items.Add(toggle);

        static NativeMenu BuildServerMenu(MainWindow w, string groupKey, List<string> names)
        {
            var m = new NativeMenu();
            int selected = w.SelectedIndexIn(groupKey);
            for (int i = 0; i < names.Count; i++)
            {
                // A per-iteration copy gives each click handler its own index instead of the loop
                // variable.
                int index = i;
                var item = new NativeMenuItem(names[i])
                {
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = i == selected,
                    IsEnabled = !w.IsBusy,
                };
                item.Click += (_, _) => w.SelectServer(groupKey, index);
                m.Items.Add(item);
            }
            return m;
        }
        NativeMenu serverMenu;
        // With zero groups the else branch yields an empty submenu, and the Server item below is
        // disabled.
        if (groups.Count == 1)
        {
            // With one group the server names go straight in.
            serverMenu = BuildServerMenu(window, groups[0].Key, groups[0].Names);
        }
        else
        {
            serverMenu = new NativeMenu();
            foreach (var group in groups)
                serverMenu.Items.Add(new NativeMenuItem(group.Title)
                {
                    Menu = BuildServerMenu(window, group.Key, group.Names),
                });
        }
        menu.Items.Add(new NativeMenuItem(Localizer.Translate("server"))
        {
            Menu = serverMenu,
            IsEnabled = groups.Count > 0,
        });

        menu.Items.Add(new NativeMenuItemSeparator());
        var open = new NativeMenuItem(Localizer.Translate("open"));
        open.Click += (_, _) => ShowWindow();
        menu.Items.Add(open);
        // The running label differs because Exit first stops the connection through StopForExit.
        var exit = new NativeMenuItem(Localizer.Translate(window.IsRunning ? "exitOn" : "exit"));
        exit.Click += (_, _) => Exit();
        menu.Items.Add(exit);
    }
}
