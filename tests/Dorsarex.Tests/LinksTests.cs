/*
 * Covers Links.Parse for each scheme, Links.Update against a small local HTTP server, and adding
 * and deleting links through MainWindow. Parse is expected to give null for text that is not a
 * usable link. The window test reads results both from the window's groups and from the saved
 * settings file.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace Dorsarex.Tests;

public class LinksTests
{
    /// <summary>
    /// A VLESS link with ws transport, reality keys and a flow; the fragment "My%20VLESS" is
    /// expected to decode to the name "My VLESS".
    /// </summary>
    const string Vless = "vless://id-1@v.test:443?type=ws&path=%2Fws&host=cdn.test&security=reality&sni=sni.test&fp=chrome&pbk=KEY&sid=ab&flow=xtls-rprx-vision#My%20VLESS";
    const string Trojan = "trojan://secret@t.test:8443?type=grpc&serviceName=svc&alpn=h2,http%2F1.1#Trojan";
    /// <summary>
    /// The vmess body is base64 of JSON; port is the string "8080" but the test expects the integer
    /// 8080, and net xhttp is expected to give xhttpSettings.
    /// </summary>
    static readonly string Vmess = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        """{"v":"2","ps":"VMess","add":"m.test","port":"8080","id":"id-2","aid":"0","net":"xhttp","path":"/x","tls":"tls","sni":"m.test"}"""));
    /// <summary>
    /// The whole method:password@host:port is base64 here, with the name after "#".
    /// </summary>
    static readonly string Ss = "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pw@s.test:8388")) + "#SS";

    [Fact]
    public void EachSchemeGivesAnOutbound()
    {
        var vless = Links.Parse(Vless)!;
        Assert.Equal("My VLESS", vless.Name);
        var stream = vless.Outbound!["streamSettings"]!;
        Assert.Equal("ws", stream["network"]!.ToString());
        Assert.Equal("/ws", stream["wsSettings"]!["path"]!.ToString());
        Assert.Equal("KEY", stream["realitySettings"]!["publicKey"]!.ToString());
        Assert.Equal("xtls-rprx-vision", vless.Outbound["settings"]!["vnext"]![0]!["users"]![0]!["flow"]!.ToString());

        var trojan = Links.Parse(Trojan)!.Outbound!;
        Assert.Equal("secret", trojan["settings"]!["servers"]![0]!["password"]!.ToString());
        Assert.Equal("svc", trojan["streamSettings"]!["grpcSettings"]!["serviceName"]!.ToString());
        Assert.Equal("tls", trojan["streamSettings"]!["security"]!.ToString());

        var vmess = Links.Parse(Vmess)!;
        Assert.Equal("VMess", vmess.Name);
        Assert.Equal(8080, (int)vmess.Outbound!["settings"]!["vnext"]![0]!["port"]!);
        Assert.Equal("/x", vmess.Outbound["streamSettings"]!["xhttpSettings"]!["path"]!.ToString());

        var ss = Links.Parse(Ss)!.Outbound!["settings"]!["servers"]![0]!;
        Assert.Equal("aes-256-gcm", ss["method"]!.ToString());
        Assert.Equal("s.test", ss["address"]!.ToString());
        // The SIP002 form, without a name: host:port.
        var sip = Links.Parse("ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("chacha20-ietf-poly1305:pw")) + "@h.test:1234")!;
        Assert.Equal("h.test:1234", sip.Name);

        Assert.Null(Links.Parse("hello"));
        Assert.Null(Links.Parse("vmess://not-base64!"));
    }

    [Fact]
    public async Task UpdateReadsBase64BodyAndTitle()
    {
        using var server = new HttpListener();
        // Next(200) gives 0 to 199, so the port lies from 18700 to 18899.
        var prefix = $"http://127.0.0.1:{18700 + Random.Shared.Next(200)}/";
        server.Prefixes.Add(prefix);
        server.Start();
        var lines = Vless + "\n" + Trojan;
        _ = Task.Run(async () =>
        {
            // Exactly two requests are answered, one for each Update call below.
            for (var i = 0; i < 2; i++)
            {
                var ctx = await server.GetContextAsync();
                // The title is sent as "base64:" plus the base64 of its UTF-8 bytes, which carries
                // the non-ASCII title in a header.
                ctx.Response.Headers["profile-title"] = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Мой VPN"));
                // The body is base64 of both links joined by a newline.
                var body = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(lines)));
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var settings = TestApp.FreshSettings();
        // The label starts as the host, and the test expects the header title to replace it.
        var sub = new SubEntry { Url = prefix + "sub", Label = "127.0.0.1" };
        settings.Subscriptions.Add(sub);

        await Links.Update(settings, sub);
        Assert.Equal("Мой VPN", sub.Label);
        Assert.Equal(new[] { "My VLESS", "Trojan" }, sub.Servers.ConvertAll(x => x.Name));
        // Reading the file back shows that Update is expected to save the settings itself.
        Assert.Equal(2, Settings.Load().Subscriptions[0].Servers.Count);

        // A label given by hand stays.
        sub.Label = "Mine";
        // TitleSet marks a label as set by hand, so the second update must keep "Mine" even though
        // the server sends a title again.
        sub.TitleSet = true;
        await Links.Update(settings, sub);
        Assert.Equal("Mine", sub.Label);
    }

    [AvaloniaFact]
    public async Task AddingLinksThroughTheWindow()
    {
        TestApp.FreshSettings().Save();
        var window = new MainWindow();
        // Links joined by CRLF are expected to become two servers in the first group.
        await window.Add(Vless + "\r\n" + Trojan);
        Assert.Equal(new[] { "My VLESS", "Trojan" }, window.ServerGroups[0].Names);

        await window.Add("hello");
        Assert.True(Shows(window, "Invalid link"));
        // An empty add from the clipboard is expected to say "Clipboard is empty" rather than
        // "Invalid link".
        await window.Add("", fromClipboard: true);
        Assert.True(Shows(window, "Clipboard is empty"));
        // Neither failed add may create a new group.
        Assert.Single(window.ServerGroups);

        // Selecting and then deleting the second local server is expected to clear the selection
        // and remove Trojan from the saved file.
        await window.SelectServer("", 1);
        window.Delete("", 1);
        Assert.False(window.HasSelection);
        Assert.Equal(new[] { "My VLESS" }, Settings.Load().Local.ConvertAll(x => x.Name));
    }

    /// <summary>
    /// Matches only TextBlocks in the logical tree whose Text equals the given string exactly;
    /// ConnectionTests uses it as well.
    /// </summary>
    internal static bool Shows(MainWindow window, string text) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);
}
