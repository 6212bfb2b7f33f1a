/*
 * Turns share links into server entries, each holding an outbound JSON object with a protocol, its
 * settings and optional stream settings, and refreshes subscriptions whose bodies list such links.
 * Parse picks a path by scheme. vmess and ss links go to their own decoders, while vless and
 * trojan links are read as URIs whose user info, host, port and query fill the settings. Every
 * path ends in Entry, which chooses the display name, and all but shadowsocks pass through Stream,
 * which builds the transport and TLS or REALITY settings. Update downloads a subscription, decodes
 * it when needed, replaces its servers and saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace Dorsarex;

// Share links and subscriptions: each link becomes a server with an Xray outbound.
public static class Links
{
    /// <summary>
    /// One client is shared by every subscription fetch. A request that runs past twenty seconds is
    /// cancelled, and callers see this as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>A vless://, vmess://, trojan:// or ss:// link; null for anything else.</summary>
    public static ServerEntry? Parse(string link)
    {
        // Trimming lets a link with stray spaces still match the scheme prefixes. It also strips
        // the '\r' left behind when Update splits CRLF text on '\n'.
        link = link.Trim();
        // Any failure on malformed input is turned into null, so callers can filter lines with
        // OfType and skip the bad ones. Such failures include a bad URI, bad base64 or JSON, a
        // non-numeric port, or a missing '@' or ':' in an ss link.
        try
        {
            if (link.StartsWith("vmess://")) return Vmess(link);
            if (link.StartsWith("ss://")) return Shadowsocks(link);
            // Unknown schemes give null rather than an exception.
            if (!link.StartsWith("vless://") && !link.StartsWith("trojan://")) return null;
            var uri = new Uri(link);
            var q = HttpUtility.ParseQueryString(uri.Query);
            // The user info is the id for vless or the password for trojan. It is percent-decoded
            // so that escaped characters in it come through intact.
            var user = Uri.UnescapeDataString(uri.UserInfo);
            var server = new JsonObject { ["address"] = uri.Host, ["port"] = uri.Port };
            JsonObject settings;
            if (uri.Scheme == "vless")
            {
                // A VLESS account always gets encryption "none". A flow is written only when the
                // link carries one.
                var account = new JsonObject { ["id"] = user, ["encryption"] = "none" };
                Put(account, "flow", q["flow"]);
                server["users"] = new JsonArray(account);
                settings = new JsonObject { ["vnext"] = new JsonArray(server) };
            }
            else
            {
                // Trojan keeps the password on the server object itself and lists servers under
                // "servers" instead of "vnext".
                server["password"] = user;
                settings = new JsonObject { ["servers"] = new JsonArray(server) };
            }
            var security = q["security"] ?? (uri.Scheme == "trojan" ? "tls" : "none");
            // The text after '#' becomes the server name, or host:port when it is empty.
            return Entry(uri.Fragment, uri.Host, uri.Port, uri.Scheme, settings,
                Stream(q["type"], security, q["path"], q["host"], q["serviceName"], q["sni"], q["fp"], q["alpn"], q["pbk"], q["sid"], q["spx"]));
        }
        catch
        {
            return null;
        }
    }

    private static ServerEntry? Vmess(string link)
    {
        if (JsonNode.Parse(Base64(link["vmess://".Length..])) is not JsonObject v) return null;
        // Get treats a missing value and an empty one alike, as null. ToString lets numeric fields
        // such as "port": 443 be read as the string "443".
        string? Get(string key) => v[key]?.ToString() is { Length: > 0 } s ? s : null;
        var host = Get("add") ?? "";
        // A missing port defaults to 443 and a missing aid to 0. A non-numeric value throws, which
        // Parse catches.
        var port = int.Parse(Get("port") ?? "443");
        var user = new JsonObject { ["id"] = Get("id"), ["alterId"] = int.Parse(Get("aid") ?? "0"), ["security"] = Get("scy") ?? "auto" };
        var settings = new JsonObject { ["vnext"] = new JsonArray(new JsonObject { ["address"] = host, ["port"] = port, ["users"] = new JsonArray(user) }) };
        var net = Get("net");
        // The "tls" field becomes the security setting, defaulting to "none". For grpc the service
        // name is taken from "path". The REALITY fields are null because this format does not
        // carry them.
        return Entry(Get("ps"), host, port, "vmess", settings,
            Stream(net, Get("tls") ?? "none", Get("path"), Get("host"), net == "grpc" ? Get("path") : null, Get("sni"), Get("fp"), Get("alpn"), null, null, null));
    }

    // ss://base64(method:password)@host:port#name, or ss://base64(method:password@host:port)#name
    private static ServerEntry? Shadowsocks(string link)
    {
        // The name is split off at the first '#'. The rest of the link is then read as described
        // above the method.
        var body = link["ss://".Length..];
        var hash = body.IndexOf('#');
        var name = hash < 0 ? null : body[(hash + 1)..];
        if (hash >= 0) body = body[..hash];
        // Any query, such as plugin parameters, and a trailing slash are dropped so they don't end
        // up in host:port.
        body = body.Split('?')[0].TrimEnd('/');
        // A body with no '@' is base64 of the whole method:password@host:port.
        if (!body.Contains('@')) body = Base64(body);
        // LastIndexOf keeps an '@' inside the password from splitting the text too early.
        var at = body.LastIndexOf('@');
        var user = Uri.UnescapeDataString(body[..at]);
        // A user part with no ':' is still base64 of method:password.
        if (!user.Contains(':')) user = Base64(user);
        var hostPort = body[(at + 1)..];
        var colon = hostPort.LastIndexOf(':');
        // The port is taken after the last ':', so IPv6 works. For example, "[::1]:8388" gives
        // host "::1" and port 8388.
        var host = hostPort[..colon].Trim('[', ']');
        var port = int.Parse(hostPort[(colon + 1)..]);
        // The split is at the first ':', so a password may contain colons. For example,
        // "aes-256-gcm:a:b" gives method "aes-256-gcm" and password "a:b".
        var split = user.IndexOf(':');
        var server = new JsonObject { ["address"] = host, ["port"] = port, ["method"] = user[..split], ["password"] = user[(split + 1)..] };
        // Shadowsocks entries carry no stream settings.
        return Entry(name, host, port, "shadowsocks", new JsonObject { ["servers"] = new JsonArray(server) }, null);
    }

    private static ServerEntry Entry(string? fragment, string host, int port, string protocol, JsonObject settings, JsonObject? stream)
    {
        var name = Uri.UnescapeDataString((fragment ?? "").TrimStart('#'));
        var outbound = new JsonObject { ["protocol"] = protocol, ["settings"] = settings };
        if (stream != null) outbound["streamSettings"] = stream;
        return new ServerEntry { Name = name != "" ? name : $"{host}:{port}", Outbound = outbound };
    }

    private static JsonObject Stream(string? net, string security, string? path, string? host, string? serviceName,
        string? sni, string? fp, string? alpn, string? pbk, string? sid, string? spx)
    {
        // An empty or missing network type becomes tcp.
        net = string.IsNullOrEmpty(net) ? "tcp" : net;
        var stream = new JsonObject { ["network"] = net, ["security"] = security };
        // ws and xhttp both take a path and a host. They are stored under a key built from the
        // network name, for example "wsSettings".
        if (net is "ws" or "xhttp")
        {
            var ws = new JsonObject();
            Put(ws, "path", path);
            Put(ws, "host", host);
            stream[net + "Settings"] = ws;
        }
        else if (net == "grpc")
        {
            // grpc always gets a serviceName, which is the empty string when none was given.
            stream["grpcSettings"] = new JsonObject { ["serviceName"] = serviceName ?? "" };
        }
        // One object gathers serverName and fingerprint for both TLS and REALITY. It is attached
        // only under the security that was named, so with "none" it is dropped.
        var tls = new JsonObject();
        Put(tls, "serverName", sni);
        Put(tls, "fingerprint", fp);
        if (security == "tls")
        {
            // A comma list is split into an array. For example, "h2,http/1.1" becomes
            // ["h2","http/1.1"]. Only the TLS branch uses alpn.
            if (!string.IsNullOrEmpty(alpn)) tls["alpn"] = new JsonArray(alpn.Split(',').Select(a => (JsonNode)a).ToArray());
            stream["tlsSettings"] = tls;
        }
        else if (security == "reality")
        {
            Put(tls, "publicKey", pbk);
            Put(tls, "shortId", sid);
            Put(tls, "spiderX", spx);
            stream["realitySettings"] = tls;
        }
        return stream;
    }

    private static void Put(JsonObject o, string key, string? value)
    {
        // Null and empty values are skipped, so optional fields are left out instead of being
        // written blank.
        if (!string.IsNullOrEmpty(value)) o[key] = value;
    }

    private static string Base64(string text)
    {
        // Whitespace is removed, the URL-safe alphabet is mapped back to '+' and '/', and the text
        // is padded to a multiple of four. For example, 10 characters get (4 - 10 % 4) % 4 = 2 '='
        // signs, and 8 characters get none. Invalid input throws FormatException.
        text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
    }

    /// <summary>Fetches a subscription: its links replace its servers, its
    /// profile-title becomes its label unless one was given; then saves.</summary>
    public static async Task Update(Settings settings, SubEntry sub)
    {
        // A failed connection or a non-success status throws HttpRequestException, and the timeout
        // throws TaskCanceledException. MainWindow.UpdateSub catches both.
        using var response = await Http.GetAsync(sub.Url);
        response.EnsureSuccessStatusCode();
        var body = (await response.Content.ReadAsStringAsync()).Trim();
        // A body without "://" is taken to be the link list in base64.
        if (!body.Contains("://")) body = Base64(body);
        // Unreadable lines are dropped. The old list is replaced, not merged, and only after every
        // line has been parsed, so a failure earlier leaves it untouched.
        sub.Servers = body.Split('\n').Select(Parse).OfType<ServerEntry>().ToList();
        // The header sets the label only when the user has not set one. Only its first value is
        // used, and a "base64:" prefix marks an encoded title.
        if (!sub.TitleSet && response.Headers.TryGetValues("profile-title", out var titles))
        {
            var title = titles.First();
            sub.Label = title.StartsWith("base64:") ? Base64(title["base64:".Length..]) : title;
        }
        // The save happens only after a successful download.
        settings.Save();
    }
}
