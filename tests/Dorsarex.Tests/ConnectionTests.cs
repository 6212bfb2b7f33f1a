/*
 * Checks two things: how XrayConfig.Build lays out routing rules and outbounds, and how MainWindow
 * connects, switches and disconnects through a ServiceStub on a pipe of its own. It also checks
 * that the window stays disconnected when nothing answers the pipe. Each window test saves
 * TwoServers to a fresh settings file before it builds the window.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Dorsarex.Stubs;
using Xunit;

namespace Dorsarex.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Each entry is a trojan outbound whose only server address is the name plus ".test", so "b"
    /// gives "b.test" and an outbound can be traced back to its entry.
    /// </summary>
    static ServerEntry Server(string name) => new()
    {
        Name = name,
        Outbound = new JsonObject { ["protocol"] = "trojan", ["settings"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["address"] = name + ".test" }) } },
    };

    /// <summary>
    /// Two local servers with "a" selected; the window tests later pick "b" as index 1 of the group
    /// keyed by "".
    /// </summary>
    static Settings TwoServers()
    {
        var s = TestApp.FreshSettings();
        s.Local.Add(Server("a"));
        s.Local.Add(Server("b"));
        s.SelectedServer = "a";
        return s;
    }

    [Fact]
    public void ConfigOrdersRulesAndAddsNamedServers()
    {
        var s = TwoServers();
        s.Routing.Ads = true;
        s.Routing.Rules.Add(new UserRule { Domains = { "example.com" }, Target = new Target { Kind = "proxy" } });
        s.Routing.Countries.Add(new CountryEntry { Code = "DE", Enabled = true, Target = new Target { Kind = "server", Name = "b" } });
        s.Routing.Countries.Add(new CountryEntry { Code = "FR", Enabled = false });

        // The expected order is the user rule first (example.com), then the ads block, then
        // geoip:private, then DE routed to server b; FR is disabled, so a count of 4 shows it left
        // no rule.
        var config = XrayConfig.Build(s, s.Local[0]);
        var rules = config["routing"]!["rules"]!.AsArray();
        Assert.Equal("example.com", rules[0]!["domain"]![0]!.ToString());
        Assert.Equal("geosite:category-ads-all", rules[1]!["domain"]![0]!.ToString());
        Assert.Equal("block", rules[1]!["outboundTag"]!.ToString());
        Assert.Equal("geoip:private", rules[2]!["ip"]![0]!.ToString());
        var de = rules.Last()!;
        Assert.Equal("geoip:de", de["ip"]![0]!.ToString());
        Assert.Equal(4, rules.Count);

        var outbounds = config["outbounds"]!.AsArray();
        Assert.Equal("a.test", outbounds[0]!["settings"]!["servers"]![0]!["address"]!.ToString());
        // The DE rule's outboundTag must match exactly one outbound, and its address b.test shows
        // that outbound came from server b, not from the active server a.
        var named = outbounds.Single(o => o!["tag"]!.ToString() == de["outboundTag"]!.ToString())!;
        Assert.Equal("b.test", named["settings"]!["servers"]![0]!["address"]!.ToString());
        Assert.Equal("UseIPv4", config["dns"]!["queryStrategy"]!.ToString());

        // With IPv6 off the test expects dns.queryStrategy UseIPv4; with it on, no dns section at
        // all.
        s.Routing.IPv6 = true;
        Assert.Null(XrayConfig.Build(s, s.Local[0])["dns"]);
    }

    [AvaloniaFact]
    public async Task ConnectSwitchAndDisconnectThroughTheService()
    {
        TwoServers().Save();
        // A random name keeps the test away from a real service's pipe; the stub is started
        // without awaiting and is ended by cancelling stop.
        Service.PipeName = "dorsarex-test-" + Guid.NewGuid().ToString("N")[..8];
        using var stop = new CancellationTokenSource();
        _ = ServiceStub.Run(Service.PipeName, stop.Token);
        var window = new MainWindow();

        await window.TogglePower();
        Assert.True(window.IsRunning);
        Assert.StartsWith("tunnel up in", window.SignText);
        // Switching to index 1 while connected is expected to keep the tunnel up and report a
        // switch rather than a new start.
        await window.SelectServer("", 1);
        Assert.True(window.IsRunning);
        Assert.Equal("b", window.ActiveName);
        Assert.StartsWith("server switched in", window.SignText);
        await window.TogglePower();
        Assert.False(window.IsRunning);
        // Reconnects so that StopForExit has a running tunnel to stop.
        await window.TogglePower();
        await window.StopForExit();
        Assert.False(window.IsRunning);
        stop.Cancel();
    }

    [AvaloniaFact]
    public async Task ServiceDownLeavesItDisconnected()
    {
        TwoServers().Save();
        // Nothing listens on this fresh name, so the connect attempt is expected to fail, leave
        // the window not busy and show the service message.
        Service.PipeName = "dorsarex-none-" + Guid.NewGuid().ToString("N")[..8];
        var window = new MainWindow();
        await window.TogglePower();
        Assert.False(window.IsRunning);
        Assert.False(window.IsBusy);
        Assert.True(LinksTests.Shows(window, "The Dorsarex service is not running"));
    }
}
