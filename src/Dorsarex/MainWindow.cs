/*
 * Builds the main window with a connection page and a settings page, and keeps the saved settings,
 * the connection state and the UI in step. User actions such as adding, selecting, deleting,
 * switching the power and transferring change the Settings object loaded at construction and save
 * it. They then call Refresh, which redraws the status, the server list and the transfer
 * checkboxes from scratch and raises StateChanged for the tray. Connecting and disconnecting go
 * through CallService, which holds IsBusy for the whole call so that SelectServer and TogglePower
 * ignore clicks in the meantime. A server is addressed by group key, either a subscription URL or
 * "" for Local, and by its name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Dorsarex;

/// <summary>A group of servers: a subscription (key its URL) or Local (key "").</summary>
public record ServerGroup(string Key, string Title, List<string> Names);

public class MainWindow : Window
{
    /// <summary>
    /// The settings are loaded once, when the window is created. Every change below edits this
    /// instance and then saves it.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    private readonly TextBlock _status = new() { FontSize = 22, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _sign = new();
    private readonly Border _statusBox = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(16) };
    private readonly Button _power = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(12) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly StackPanel _groups = new() { Spacing = 12 };
    private readonly ContentControl _page = new();
    /// <summary>
    /// Both pages are built once and swapped into _page by the nav buttons, so their contents
    /// survive switching pages.
    /// </summary>
    private readonly Control _connectionPage, _settingsPage;
    /// <summary>
    /// Pairs each transferable part with its checkbox. TransferCard fills this list, and
    /// SendSettings and Refresh read it.
    /// </summary>
    private readonly List<(Transfer.Parts Part, CheckBox Box)> _parts = new();
    private readonly TextBlock _transferStatus = Note(""), _code = new() { FontSize = 28, FontWeight = FontWeight.Bold }, _codeNote = Note(""), _qrNote = Note("");
    private readonly Image _qr = new() { Width = 240, Height = 240, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
    private readonly TextBlock _receiveStatus = Note("");
    /// <summary>
    /// The running countdown is kept so that a new send can stop the previous one.
    /// </summary>
    private DispatcherTimer? _countdown;

    /// <summary>Raised whenever something the tray shows changes.</summary>
    public event Action? StateChanged;

    /// <summary>
    /// IsRunning is set only from the service's answers in CallService.
    /// </summary>
    public bool IsRunning { get; private set; }
    public bool IsBusy { get; private set; }
    /// <summary>
    /// SignText is "…" during a service call, the time taken after a start or switch that left the
    /// connection running, and otherwise null.
    /// </summary>
    public string? SignText { get; private set; }

    public MainWindow()
    {
        Title = "Dorsarex";
        Width = 460;
        Height = 720;
        Background = Brush("CwBackground");

        _power.Click += async (_, _) => await TogglePower();
        _power.Background = Brush("CwPrimary");
        _statusBox.Child = new StackPanel { Spacing = 4, Children = { _status, _sign } };
        var add = new Button { Content = Localizer.Translate("add") };
        var fromClipboard = new MenuItem { Header = Localizer.Translate("fromClipboard") };
        // When no clipboard is available Add receives null, and because fromClipboard is set it
        // reports the clipboard as empty.
        fromClipboard.Click += async (_, _) => await Add(Clipboard is { } c ? await c.TryGetTextAsync() : null, fromClipboard: true);
        var enterLink = new MenuItem { Header = Localizer.Translate("enterLink") };
        enterLink.Click += async (_, _) => await EnterLink();
        add.Flyout = new MenuFlyout { Items = { fromClipboard, enterLink } };
        _connectionPage = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children = { _statusBox, _power, add, _message, _groups } };
        // TransferCard fills _parts. It has to run before the Refresh at the end of the
        // constructor, because Refresh reads _parts.
        _settingsPage = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children = { TransferCard() } };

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
        // The nav bar docks at the top, and the ScrollViewer, as the last child, fills the rest.
        DockPanel.SetDock(nav, Dock.Top);

        // Closing hides to the tray, unless the app is exiting.
        Closing += (_, e) =>
        {
            // Once the app is exiting, the close goes ahead normally.
            if (App.Exiting) return;
            e.Cancel = true;
            Hide();
        };
        // The first draw comes from the loaded settings.
        Refresh();
    }

    /// <summary>
    /// An empty key leaves the text blank, to be filled later, instead of translating "".
    /// </summary>
    private static TextBlock Note(string key) => new()
    {
        Text = key == "" ? "" : Localizer.Translate(key),
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("CwOnSurfaceVariant"),
    };

    /// <summary>
    /// A translated title with its summary note beneath it. It is used for the checkboxes and the
    /// expander headers.
    /// </summary>
    private static Control Titled(string title, string summary) => new StackPanel
    {
        Children = { new TextBlock { Text = Localizer.Translate(title), TextWrapping = TextWrapping.Wrap }, Note(summary) },
    };

    /// <summary>The Settings page's card that sends settings to another
    /// device, or receives them, by a one-time code or a QR code.</summary>
    private Control TransferCard()
    {
        var send = new StackPanel { Spacing = 8, Children = { Note("transferWhat") } };
        foreach (var (part, title, summary) in new[]
        {
            (Transfer.Parts.Servers, "partServers", "partServersSummary"),
            (Transfer.Parts.Presets, "presets", "partPresetsSummary"),
            (Transfer.Parts.Countries, "countries", "partCountriesSummary"),
            (Transfer.Parts.Rules, "rules", "partRulesSummary"),
            (Transfer.Parts.Dns, "partDns", "partDnsSummary"),
        })
        {
            // Every part starts checked. Refresh then disables and clears the boxes for parts the
            // settings don't have.
            var box = new CheckBox { Content = Titled(title, summary), IsChecked = true };
            _parts.Add((part, box));
            send.Children.Add(box);
        }
        var sendButton = new Button { Content = Localizer.Translate("transferSendButton"), Background = Brush("CwPrimary") };
        sendButton.Click += async (_, _) => await SendSettings();
        send.Children.Add(sendButton);
        // The status, code, countdown note, QR image and QR note sit under the send button in this
        // order. All are blank until SendSettings fills them.
        foreach (var c in new Control[] { _transferStatus, _code, _codeNote, _qr, _qrNote }) send.Children.Add(c);

        var codeBox = new TextBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 18 };
        var receiveButton = new Button { Content = Localizer.Translate("transferReceiveButton"), Background = Brush("CwPrimary") };
        // The text is passed as typed; ReceiveSettings normalizes it.
        receiveButton.Click += async (_, _) => await ReceiveSettings(codeBox.Text ?? "");
        var receive = new StackPanel { Spacing = 8, Children = { codeBox, Note("transferEnterCode"), receiveButton, _receiveStatus } };

        return new Border
        {
            Background = Brush("CwSurface"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = Localizer.Translate("transfer"), FontWeight = FontWeight.SemiBold, Foreground = Brush("CwPrimaryLight") },
                    new Expander { Header = Titled("transferSend", "transferSendSummary"), Content = send, HorizontalAlignment = HorizontalAlignment.Stretch },
                    new Expander { Header = Titled("transferReceive", "transferReceiveSummary"), Content = receive, HorizontalAlignment = HorizontalAlignment.Stretch },
                },
            },
        };
    }

    /// <summary>Sends the chosen parts: shows the code, counting down, and the QR code.</summary>
    public async Task SendSettings()
    {
        _countdown?.Stop();
        // Clearing first means a refused or failed send doesn't leave the previous code or QR on
        // screen.
        _code.Text = _codeNote.Text = _qrNote.Text = "";
        _qr.IsVisible = false;
        // Only boxes that are both enabled and checked count, and their flags are OR-ed together
        // starting from None.
        var parts = _parts.Where(p => p.Box.IsEnabled && p.Box.IsChecked == true).Aggregate(Transfer.Parts.None, (a, p) => a | p.Part);
        // Having neither subscriptions nor local servers is reported first, whatever is checked.
        // Only after that does an empty choice count as a problem.
        var problem = _settings.Subscriptions.Count == 0 && _settings.Local.Count == 0 ? "transferNothing"
            : parts == Transfer.Parts.None ? "transferChoose" : null;
        _transferStatus.Text = Localizer.Translate(problem ?? "transferPreparing");
        if (problem != null) return;

        var data = Transfer.Export(_settings, parts);
        // The QR image is made locally before the upload, so it still shows if the upload then
        // fails. When QrPng returns null, the image is hidden and the note switches to the
        // transferQrTooBig text.
        var png = Transfer.QrPng(Transfer.ToQrText(data));
        if (png != null) _qr.Source = new Bitmap(new MemoryStream(png));
        _qr.IsVisible = png != null;
        _qrNote.Text = Localizer.Translate(png != null ? "transferQr" : "transferQrTooBig");
        try
        {
            // The upload runs on a worker thread so the window stays responsive. The code is set
            // back on the UI thread after the await.
            _code.Text = await Task.Run(() => Transfer.Send(data));
            _transferStatus.Text = "";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _transferStatus.Text = Localizer.Translate("transferServerDown");
            return;
        }
        // The deadline is fixed once from UTC time, so each tick shows the real time left rather
        // than a count of ticks. For example, 90 seconds left shows as "1:30".
        var until = DateTime.UtcNow + Transfer.Lifetime;
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Tick()
        {
            var left = until - DateTime.UtcNow;
            if (left > TimeSpan.Zero)
            {
                _codeNote.Text = Localizer.Format("transferCodeNote", left.ToString(@"m\:ss"));
                return;
            }
            // When time runs out, the timer stops, the code is removed and the note says the code
            // expired.
            _countdown.Stop();
            _code.Text = "";
            _codeNote.Text = Localizer.Translate("transferExpired");
        }
        _countdown.Tick += (_, _) => Tick();
        // Ticking once by hand shows the note at once instead of a second later.
        Tick();
        _countdown.Start();
    }

    /// <summary>Receives another device's settings by its code and adds them.</summary>
    public async Task ReceiveSettings(string text)
    {
        // Text that Normalize rejects is never sent anywhere.
        if (Transfer.Normalize(text) is not { } code)
        {
            _receiveStatus.Text = Localizer.Translate("transferBadCode");
            return;
        }
        try
        {
            var data = await Task.Run(() => Transfer.Receive(code));
            // A null result means nothing was found for the code.
            if (data == null)
            {
                _receiveStatus.Text = Localizer.Translate("transferNotFound");
                return;
            }
            _receiveStatus.Text = await Imported(Transfer.Import(_settings, data));
        }
        catch (CryptographicException)
        {
            // A CryptographicException from Receive or Import is shown as a wrong code.
            _receiveStatus.Text = Localizer.Translate("transferWrongCode");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _receiveStatus.Text = Localizer.Translate("transferServerDown");
        }
    }

    private static Button SmallButton(string key, Action click)
    {
        // The button docks right. It must therefore be added to its DockPanel before the control
        // that should fill the rest.
        var button = new Button { Content = Localizer.Translate(key), FontSize = 12, Margin = new Thickness(6, 0, 0, 0) };
        button.Click += (_, _) => click();
        DockPanel.SetDock(button, Dock.Right);
        return button;
    }

    /// <summary>
    /// Looks up a brush in the application resources. It returns null when there is no application,
    /// the key is missing or the value is not a brush.
    /// </summary>
    private static IBrush? Brush(string key) =>
        Application.Current?.TryGetResource(key, null, out var value) == true ? value as IBrush : null;

    public List<ServerGroup> ServerGroups
    {
        get
        {
            // Subscriptions come first, in saved order, and Local is added only when it has
            // servers. Names are fresh lists, so changing them doesn't touch the settings.
            var groups = _settings.Subscriptions
                .Select(e => new ServerGroup(e.Url, e.Label, e.Servers.Select(x => x.Name).ToList())).ToList();
            if (_settings.Local.Count > 0)
                groups.Add(new ServerGroup("", Localizer.Translate("local"), _settings.Local.Select(x => x.Name).ToList()));
            return groups;
        }
    }

    /// <summary>
    /// "" means Local. An unknown URL gives a new empty list, so lookups or removals on it have no
    /// effect on the settings.
    /// </summary>
    private List<ServerEntry> Servers(string groupKey) => groupKey == ""
        ? _settings.Local
        : _settings.Subscriptions.FirstOrDefault(e => e.Url == groupKey)?.Servers ?? new();

    /// <summary>
    /// The selection is stored as a group key plus a name and is looked up again each time. It is
    /// null when the name is empty or no longer in the group, for example after a subscription
    /// update dropped it.
    /// </summary>
    private ServerEntry? Selected => _settings.SelectedServer == ""
        ? null
        : Servers(_settings.SelectedSub).FirstOrDefault(x => x.Name == _settings.SelectedServer);

    /// <summary>
    /// Returns -1 for every group except the selected one, and also when FindIndex doesn't find the
    /// name there.
    /// </summary>
    public int SelectedIndexIn(string groupKey) => groupKey == _settings.SelectedSub
        ? Servers(groupKey).FindIndex(x => x.Name == _settings.SelectedServer)
        : -1;

    public bool HasSelection => Selected != null;

    public string ActiveName => Selected?.Name ?? "";

    /// <summary>Chooses a server and saves the choice.</summary>
    public async Task SelectServer(string groupKey, int index)
    {
        var servers = Servers(groupKey);
        // Does nothing while a service call runs, or when the index is out of range.
        if (IsBusy || index < 0 || index >= servers.Count) return;
        // The choice is saved before any switch, so it persists even if the switch fails.
        _settings.SelectedSub = groupKey;
        _settings.SelectedServer = servers[index].Name;
        _settings.Save();
        Refresh();
        // While connected the new server starts at once.
        if (IsRunning && Selected is { } server)
            await CallService(() => Service.Start(XrayConfig.Build(_settings, server)), "switchedIn");
    }

    public async Task TogglePower()
    {
        // Stops when running, starts the selected server otherwise, and asks for a server when
        // none is selected.
        if (IsBusy) return;
        if (IsRunning)
            await CallService(Service.Stop, null);
        else if (Selected is { } server)
            await CallService(() => Service.Start(XrayConfig.Build(_settings, server)), "upIn");
        else
            Show(Localizer.Translate("addServerFirst"));
    }

    /// <summary>Stops a running connection before the app exits.</summary>
    public async Task StopForExit()
    {
        // Does nothing when not connected.
        if (IsRunning) await CallService(Service.Stop, null);
    }

    /// <summary>Busy while the service works; then its state, the time it
    /// took under signKey, or its error.</summary>
    private async Task CallService(Func<Task<bool>> call, string? signKey)
    {
        // The busy state, the "…" sign and a Refresh come before the await, so the power button is
        // disabled for the whole call.
        IsBusy = true;
        SignText = "…";
        Show("");
        Refresh();
        // The time covers the whole call. For example, a start answered in 850 ms formats signKey
        // with 850.
        var watch = Stopwatch.StartNew();
        try
        {
            // The service's answer decides IsRunning, so a start can return with the connection
            // not running.
            IsRunning = await call();
            // Stop passes a null signKey, so SignText clears after a stop.
            SignText = IsRunning && signKey != null ? Localizer.Format(signKey, watch.ElapsedMilliseconds) : null;
        }
        catch (ServiceException e)
        {
            // A ServiceException leaves the state as not running and shows its translated text.
            IsRunning = false;
            SignText = null;
            Show(e.Text);
        }
        IsBusy = false;
        Refresh();
    }

    /// <summary>Adds what a link holds: an http(s) URL is a subscription, a
    /// dorsarex://import# link brings another device's settings, share links
    /// go to Local.</summary>
    public async Task Add(string? text, bool fromClipboard = false)
    {
        text = text?.Trim() ?? "";
        if (text == "")
        {
            if (fromClipboard) Show(Localizer.Translate("clipboardEmpty"));
            return;
        }
        try
        {
            // Import links are checked first because they match neither of the other two forms.
            if (text.StartsWith(Transfer.QrPrefix))
            {
                // Unreadable import text is thrown as FormatException so that it reaches the
                // shared invalid-link message.
                if (Transfer.FromQrText(text) is not { } data) throw new FormatException();
                Show(await Imported(Transfer.Import(_settings, data)));
            }
            else if (text.StartsWith("http://") || text.StartsWith("https://"))
            {
                // Duplicates are checked by default label, not by URL.
                var label = Settings.DefaultLabel(text);
                if (_settings.Subscriptions.Any(e => e.Label == label))
                {
                    Show(Localizer.Translate("subExists"));
                    return;
                }
                var sub = new SubEntry { Url = text, Label = label };
                // The subscription is saved before its first fetch, so it stays listed even if the
                // download fails. UpdateSub reports that failure.
                _settings.Subscriptions.Add(sub);
                _settings.Save();
                Show("");
                await UpdateSub(sub);
            }
            else
            {
                // Several links may be pasted one per line. Bad lines are skipped, and the text
                // counts as invalid only when none of them parse.
                var servers = text.Split('\n').Select(Links.Parse).OfType<ServerEntry>().ToList();
                if (servers.Count == 0) throw new FormatException();
                _settings.Local.AddRange(servers);
                _settings.Save();
                Show(Localizer.Translate("proxyAdded"));
            }
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or JsonException)
        {
            // Errors from Transfer, base64 and JSON decoding all end in this one message.
            Show(Localizer.Translate("invalidLink"));
        }
        // Every path reaches this Refresh except the early returns for empty text and an existing
        // subscription.
        Refresh();
    }

    private async Task EnterLink()
    {
        var box = new TextBox { PlaceholderText = Localizer.Translate("linkHint"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
        var dialog = new Window
        {
            Title = Localizer.Translate("enterLink"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("CwBackground"),
        };
        var ok = new Button { Content = Localizer.Translate("add"), Background = Brush("CwPrimary") };
        // The text returned by Close becomes the result of ShowDialog. Cancel or closing the
        // window gives null, which Add treats as empty without any message.
        ok.Click += (_, _) => dialog.Close(box.Text);
        var cancel = new Button { Content = Localizer.Translate("cancel") };
        cancel.Click += (_, _) => dialog.Close(null);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children = { box, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } } },
        };
        await Add(await dialog.ShowDialog<string?>(this));
    }

    /// <summary>Updates the subscriptions that an import brought; tells what came.</summary>
    private async Task<string> Imported(Transfer.Result result)
    {
        // Subscriptions are fetched one after another. A URL that is no longer among the
        // subscriptions is skipped.
        foreach (var url in result.AddedSubs)
            if (_settings.Subscriptions.FirstOrDefault(e => e.Url == url) is { } sub)
                await UpdateSub(sub);
        Refresh();
        var got = new List<string>();
        // For example, 2 subscriptions and 5 servers format gotServers with 2 and 5.
        if (result.AddedSubs.Count > 0 || result.Servers > 0) got.Add(Localizer.Format("gotServers", result.AddedSubs.Count, result.Servers));
        if (result.Presets) got.Add(Localizer.Translate("gotPresets"));
        if (result.Countries is { } countries) got.Add(Localizer.Format("gotCountries", countries));
        if (result.Rules is { } rules) got.Add(Localizer.Format("gotRules", rules));
        if (result.Dns) got.Add(Localizer.Translate("gotDns"));
        var text = got.Count > 0 ? Localizer.Translate("transferGot") + " " + string.Join(", ", got) : Localizer.Translate("transferNothingNew");
        // Skipped rules are reported even when nothing new came.
        return result.RulesSkipped > 0 ? text + " " + Localizer.Format("transferRulesSkipped", result.RulesSkipped) : text;
    }

    private async Task UpdateSub(SubEntry sub)
    {
        try
        {
            // If this throws, sub.Servers keeps its previous list, because Update assigns it only
            // after parsing.
            await Links.Update(_settings, sub);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException)
        {
            // The error is shown with the subscription's label in front of it.
            Show(sub.Label + ": " + e.Message);
        }
        Refresh();
    }

    public void Delete(string groupKey, int index = -1)
    {
        // An index of -1 removes the whole subscription with this URL. An index of 0 or more
        // removes that one server from the group's list.
        var servers = Servers(groupKey);
        // The selection is cleared when the deleted server is the selected one, or when the whole
        // selected group goes.
        if (index >= 0 ? groupKey == _settings.SelectedSub && servers[index].Name == _settings.SelectedServer
            : groupKey == _settings.SelectedSub)
        {
            _settings.SelectedSub = "";
            _settings.SelectedServer = "";
        }
        // Servers returns the settings' own list, so RemoveAt edits the settings directly.
        if (index >= 0) servers.RemoveAt(index);
        else _settings.Subscriptions.RemoveAll(e => e.Url == groupKey);
        _settings.Save();
        Refresh();
    }

    private void Show(string text)
    {
        _message.Text = text;
        // Empty text hides the message line.
        _message.IsVisible = text != "";
    }

    /// <summary>Redraws the status and the servers, then tells the tray.</summary>
    private void Refresh()
    {
        // The status shows the active name while running, and otherwise whether a server is
        // selected.
        _status.Text = IsRunning ? Localizer.Translate("connected") + ": " + ActiveName
            : Localizer.Translate(HasSelection ? "disconnected" : "noServer");
        _sign.Text = SignText;
        _sign.IsVisible = SignText != null;
        _statusBox.Background = Brush(IsRunning ? "CwSignGreen" : "CwSignGrey");
        _power.Content = Localizer.Translate(IsRunning ? "disconnect" : "connect");
        _power.IsEnabled = !IsBusy;

        // Available gives the flags for the parts the settings currently have.
        var available = Transfer.Available(_settings);
        foreach (var (part, box) in _parts)
        {
            // A part that comes or goes is checked or cleared with it.
            if (box.IsEnabled != available.HasFlag(part)) box.IsChecked = available.HasFlag(part);
            box.IsEnabled = available.HasFlag(part);
        }

        // The whole list is rebuilt on every Refresh. Handlers capture the group key and index as
        // they were when drawn.
        _groups.Children.Clear();
        foreach (var group in ServerGroups)
        {
            var list = new StackPanel { Spacing = 4 };
            var header = new DockPanel();
            if (group.Key != "")
            {
                // First always finds a match, because ServerGroups was just built from this same
                // list.
                var sub = _settings.Subscriptions.First(e => e.Url == group.Key);
                // These buttons are added before the title so that they dock right and the title
                // fills the remaining width.
                header.Children.Add(SmallButton("delete", () => Delete(group.Key)));
                header.Children.Add(SmallButton("updateSub", async () => await UpdateSub(sub)));
            }
            header.Children.Add(new TextBlock { Text = group.Title, FontWeight = FontWeight.SemiBold, Foreground = Brush("CwPrimaryLight"), VerticalAlignment = VerticalAlignment.Center });
            list.Children.Add(header);
            int selected = SelectedIndexIn(group.Key);
            for (int i = 0; i < group.Names.Count; i++)
            {
                // The copy gives each click handler its own index. Otherwise every handler would
                // share the loop variable i.
                int index = i;
                var server = new Button
                {
                    Content = group.Names[i],
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = Brush(i == selected ? "CwPrimaryContainer" : "CwSurfaceVariant"),
                };
                server.Click += async (_, _) => await SelectServer(group.Key, index);
                // Only Local rows get a delete button. Subscription servers are added as plain
                // buttons.
                if (group.Key != "")
                {
                    list.Children.Add(server);
                    continue;
                }
                var row = new DockPanel();
                row.Children.Add(SmallButton("delete", () => Delete("", index)));
                row.Children.Add(server);
                list.Children.Add(row);
            }
            _groups.Children.Add(new Border
            {
                Background = Brush("CwSurface"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = list,
            });
        }
        // The tray is told last, after everything has been redrawn.
        StateChanged?.Invoke();
    }
}
