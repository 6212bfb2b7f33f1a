/*
 * Tests Transfer from end to end: exporting a device's settings, sending and receiving them once
 * through a TransferStub, and importing only the chosen parts that are new. It also round-trips
 * the data through QR text. Device supplies one subscription, one local server and one domain
 * rule, which the tests trace through.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dorsarex.Stubs;
using Xunit;

namespace Dorsarex.Tests;

public class TransferTests
{
    static Settings Device()
    {
        var s = TestApp.FreshSettings();
        s.Subscriptions.Add(new SubEntry { Url = "https://sub.test/a", Label = "A" });
        s.Local.Add(new ServerEntry { Name = "L", Outbound = new JsonObject { ["protocol"] = "trojan" } });
        s.Routing.Rules.Add(new UserRule { Label = "R", Domains = { "r.test" } });
        return s;
    }

    [Fact]
    public async Task SendAndReceiveThroughTheServerOnce()
    {
        // Next(100) puts the port from 18500 to 18599, and the environment variable gives the
        // stub's address for Transfer to send to.
        var url = $"http://127.0.0.1:{18500 + Random.Shared.Next(100)}/dorsarex/transfer/";
        Environment.SetEnvironmentVariable("DORSAREX_TRANSFER_URL", url);
        using var server = TransferStub.Start(url);
        var data = Transfer.Export(Device());

        // The code is lowered before Normalize, which is expected to accept it. A second Receive
        // gives null because the stub drops an entry once it has been fetched.
        var code = Transfer.Normalize((await Transfer.Send(data)).ToLowerInvariant())!;
        Assert.Equal(data.ToJsonString(), (await Transfer.Receive(code))!.ToJsonString());
        Assert.Null(await Transfer.Receive(code));

        var other = Transfer.Normalize(await Transfer.Send(data))!;
        // Keeps the first eight characters and changes the last four to other digits, so the test
        // expects decryption to fail with a CryptographicException rather than a null.
        var wrong = other[..8] + (other[8..] == "2222" ? "3333" : "2222");
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Transfer.Receive(wrong));
        Assert.Null(Transfer.Normalize("abc"));
    }

    [Fact]
    public void ImportAddsChosenPartsOnce()
    {
        // Exporting only Servers and Rules is expected to leave routing.presets out.
        var data = Transfer.Export(Device(), Transfer.Parts.Servers | Transfer.Parts.Rules);
        Assert.Null(data["routing"]!["presets"]);
        // An app rule added to the export is expected to be skipped on import, giving RulesSkipped
        // 1.
        data["routing"]!["rules"]!.AsArray().Add(new JsonObject { ["label"] = "App", ["apps"] = new JsonArray("com.app") });

        var s = TestApp.FreshSettings();
        s.Subscriptions.Add(new SubEntry { Url = "https://sub.test/mine", Label = "Mine" });
        s.Local.Add(new ServerEntry { Name = "L", Outbound = new JsonObject() });
        // Expected: only sub "a" is new, local "L" already exists so no servers are added, "R" is
        // added, and the app rule is skipped.
        var result = Transfer.Import(s, data);
        Assert.Equal(new[] { "https://sub.test/a" }, result.AddedSubs);
        Assert.Equal(0, result.Servers);
        Assert.Equal(1, result.RulesSkipped);
        Assert.Equal(new[] { "Mine", "A" }, s.Subscriptions.ConvertAll(e => e.Label));
        Assert.Equal("R", Assert.Single(s.Routing.Rules).Label);
        Assert.False(result.Presets);

        // A second import adds no subscriptions, and the saved file holds the two.
        Assert.Empty(Transfer.Import(s, data).AddedSubs);
        Assert.Equal(2, Settings.Load().Subscriptions.Count);
    }

    [Fact]
    public void QrTextBothWaysAndTooMuchForAQrCode()
    {
        var data = Transfer.Export(Device());
        var text = Transfer.ToQrText(data);
        Assert.Equal(data.ToJsonString(), Transfer.FromQrText(text)!.ToJsonString());
        Assert.NotNull(Transfer.QrPng(text));
        // 4000 random bytes make about 5336 base64 characters, more than a QR code holds, so QrPng
        // is expected to give null.
        Assert.Null(Transfer.QrPng(Convert.ToBase64String(RandomNumberGenerator.GetBytes(4000))));
    }
}
