/*
 * Serialises chosen parts of the settings into a versioned JSON object and moves it to another
 * device, either through an HTTP relay or as a QR link. Export builds the object from flags and
 * Import merges it back into the settings and saves. Send and Receive wrap the JSON in AES-GCM
 * under a key derived from a 12-character code: the first four characters name the relay slot, and
 * the last eight are not sent to the relay. ToQrText and FromQrText instead deflate and
 * base64url-encode the JSON behind a fixed prefix, and QrPng renders that text. A sender runs
 * Export and then Send or ToQrText; a receiver runs Normalize then Receive, or FromQrText, and
 * passes the result to Import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using QRCoder;

namespace Dorsarex;

// обмен настройками между устройствами: через сервис по 12-значному коду или через QR
// формат общий: серверы (подписки + локальные) + все настройки маршрутизации
public static class Transfer
{
    /// <summary>
    /// Bit flags so any mix can be chosen; All is 31, every part at once.
    /// </summary>
    [Flags]
    public enum Parts
    {
        None = 0,
        Servers = 1,   // подписки и локальные серверы + текущий выбор
        Presets = 2,   // пресеты приватности и ru + цель ru
        Countries = 4, // правила по странам
        Rules = 8,     // пользовательские правила
        Dns = 16,      // пресет dns и ipv6
        All = Servers | Presets | Countries | Rules | Dns,
    }

    /// <summary>
    /// FromQrText accepts only text starting with this exact prefix, so changing it breaks reading
    /// existing QR links.
    /// </summary>
    public const string QrPrefix = "dorsarex://import#";
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10); // сколько живёт код

    /// <summary>
    /// 32 symbols, so each code character carries 5 bits and the 8-character key part gives 2^40
    /// combinations.
    /// </summary>
    const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // без 0 O 1 I L
    /// <summary>
    /// The environment variable overrides the relay address; Send and Receive append the
    /// 4-character id to it, so the value must end with a slash.
    /// </summary>
    static string BaseUrl => Environment.GetEnvironmentVariable("DORSAREX_TRANSFER_URL") ?? "https://transfer.example/dorsarex/transfer/";
    /// <summary>
    /// PBKDF2 iteration count; Send and Receive must use the same value or decryption fails.
    /// </summary>
    const int Rounds = 200000;

    // сборка выгрузки, только выбранные куски
    public static JsonObject Export(Settings s, Parts parts = Parts.All)
    {
        // Version marker 2; Import does not read it.
        var obj = new JsonObject { ["v"] = 2 };
        if (parts.HasFlag(Parts.Servers))
        {
            var subs = new JsonArray();
            foreach (var e in s.Subscriptions) subs.Add(new JsonObject { ["url"] = e.Url, ["label"] = e.Label });
            var servers = new JsonArray();
            // Outbound is deep-cloned because a JsonNode that already belongs to the settings
            // cannot be attached to a second parent.
            foreach (var srv in s.Local) servers.Add(new JsonObject { ["name"] = srv.Name, ["outbound"] = srv.Outbound?.DeepClone() });
            obj["subscriptions"] = subs;
            obj["servers"] = servers;
            obj["selected"] = new JsonObject { ["sub"] = s.SelectedSub, ["name"] = s.SelectedServer };
        }
        var r = s.Routing;
        var routing = new JsonObject();
        if (parts.HasFlag(Parts.Presets))
        {
            routing["presets"] = new JsonObject
            {
                ["private"] = r.Private, ["telegram"] = r.Telegram, ["ru"] = r.Ru, ["ads"] = r.Ads, ["ruTarget"] = TargetJson(r.RuTarget),
            };
        }
        if (parts.HasFlag(Parts.Countries))
            routing["countries"] = new JsonArray(r.Countries.Select(c => new JsonObject { ["code"] = c.Code, ["enabled"] = c.Enabled, ["target"] = TargetJson(c.Target) }).ToArray());
        if (parts.HasFlag(Parts.Rules))
            routing["rules"] = new JsonArray(r.Rules.Select(x => new JsonObject
            {
                ["label"] = x.Label, ["domains"] = Strings(x.Domains), ["ips"] = Strings(x.Ips), ["port"] = x.Port,
                ["network"] = x.Network, ["protocols"] = Strings(x.Protocols), ["programs"] = Strings(x.Processes),
                ["target"] = TargetJson(x.Target),
            }).ToArray());
        if (parts.HasFlag(Parts.Dns))
        {
            // Dns may be null here; the key is still written, so Import sees ContainsKey("dns")
            // and carries the null across.
            routing["dns"] = r.Dns?.DeepClone();
            routing["ipv6"] = r.IPv6;
        }
        // When no routing flag is set, the routing key is left out entirely, so Import skips every
        // routing branch.
        if (routing.Count > 0) obj["routing"] = routing;
        return obj;
    }

    // какие части реально есть что выгружать
    public static Parts Available(Settings s)
    {
        // Presets and Dns are always offered because they are scalar settings; the other parts
        // appear only when their lists are non-empty.
        var a = Parts.Presets | Parts.Dns;
        if (s.Subscriptions.Count > 0 || s.Local.Count > 0) a |= Parts.Servers;
        if (s.Routing.Countries.Count > 0) a |= Parts.Countries;
        if (s.Routing.Rules.Count > 0) a |= Parts.Rules;
        return a;
    }

    public class Result
    {
        public int Servers;
        public bool Presets;
        /// <summary>
        /// Null means the section was absent; a number means the list was replaced by that many
        /// entries.
        /// </summary>
        public int? Countries;
        public int? Rules;
        public int RulesSkipped; // правила только по приложениям macOS, пропущены
        public bool Dns;
        public List<string> AddedSubs { get; } = new();
        public bool RoutingChanged => Presets || Countries != null || Rules != null || Dns;
    }

    // применяет выгрузку к текущим настройкам, всё добавляется к имеющемуся, ничего не стирается
    public static Result Import(Settings s, JsonObject data)
    {
        // Subscriptions and servers are merged by skipping duplicates, but the countries and rules
        // lists are replaced whole when present.
        var result = new Result();

        foreach (var node in data["subscriptions"] as JsonArray ?? new JsonArray())
            if (node is JsonObject sub)
            {
                var url = (sub["url"]?.GetValue<string>() ?? "").Trim();
                // Only URLs beginning with "http" (so http and https) are kept; an exact match
                // with an existing URL is skipped.
                if (!url.StartsWith("http") || s.Subscriptions.Any(e => e.Url == url)) continue;
                var label = sub["label"]?.GetValue<string>()?.Trim();
                // TitleSet is true only when the export carried a non-empty label; otherwise a
                // label is derived from the URL.
                s.Subscriptions.Add(new SubEntry { Url = url, Label = string.IsNullOrEmpty(label) ? Settings.DefaultLabel(url) : label, TitleSet = !string.IsNullOrEmpty(label) });
                result.AddedSubs.Add(url);
            }
        foreach (var node in data["servers"] as JsonArray ?? new JsonArray())
            if (node is JsonObject srv)
            {
                var name = srv["name"]?.GetValue<string>() ?? "";
                if (name == "") continue;
                // Needs an outbound object and a name not already used locally; the first server
                // with a given name wins.
                if (srv["outbound"] is not JsonObject outbound || s.Local.Any(e => e.Name == name)) continue;
                s.Local.Add(new ServerEntry { Name = name, Outbound = outbound.DeepClone() as JsonObject });
                result.Servers++;
            }
        // Applied only when no server is selected, even if the imported sub or name is empty.
        if (s.SelectedServer == "" && data["selected"] is JsonObject sel)
        {
            // выбор сервера переносим только если его ещё не было, чтобы не сбить текущий
            s.SelectedSub = sel["sub"]?.GetValue<string>() ?? "";
            s.SelectedServer = sel["name"]?.GetValue<string>() ?? "";
        }

        if (data["routing"] is JsonObject routing)
        {
            var r = s.Routing;
            if (routing["presets"] is JsonObject p)
            {
                r.Private = Bool(p, "private", r.Private);
                r.Telegram = Bool(p, "telegram", r.Telegram);
                r.Ru = Bool(p, "ru", r.Ru);
                r.Ads = Bool(p, "ads", r.Ads);
                // A missing or malformed ruTarget becomes a new Target, and a missing kind becomes
                // "direct" (see TargetOf).
                r.RuTarget = TargetOf(p["ruTarget"]);
                result.Presets = true;
            }
            if (routing["countries"] is JsonArray countries)
            {
                r.Countries = countries.OfType<JsonObject>().Select(c => new CountryEntry
                {
                    Code = c["code"]?.GetValue<string>() ?? "", Enabled = Bool(c, "enabled", true), Target = TargetOf(c["target"]),
                }).Where(c => c.Code != "").ToList();
                result.Countries = r.Countries.Count;
            }
            if (routing["rules"] is JsonArray rules)
            {
                var list = new List<UserRule>();
                foreach (var node in rules)
                    if (node is JsonObject x)
                    {
                        var programs = StringList(x["programs"]);
                        // A rule with no programs but with "apps" entries is counted in
                        // RulesSkipped and left out; a rule with neither is kept.
                        if (programs.Count == 0 && StringList(x["apps"]).Count > 0) { result.RulesSkipped++; continue; } // правило только по приложению macOS, здесь бесполезно
                        list.Add(new UserRule
                        {
                            Label = x["label"]?.GetValue<string>() ?? "", Domains = StringList(x["domains"]), Ips = StringList(x["ips"]),
                            Port = x["port"]?.GetValue<string>() ?? "", Network = x["network"]?.GetValue<string>() is { Length: > 0 } n ? n : "tcp,udp",
                            Protocols = StringList(x["protocols"]), Processes = programs, Target = TargetOf(x["target"]),
                        });
                    }
                r.Rules = list;
                result.Rules = list.Count;
            }
            if (routing.ContainsKey("dns"))
            {
                // A non-object or null dns value clears r.Dns, matching an export where Dns was
                // null.
                r.Dns = (routing["dns"] as JsonObject)?.DeepClone() as JsonObject;
                r.IPv6 = Bool(routing, "ipv6", r.IPv6);
                result.Dns = true;
            }
        }
        // One save after all changes, so a parse exception thrown above leaves the file unsaved,
        // although the in-memory settings may already be changed.
        s.Save();
        return result;
    }

    static JsonObject TargetJson(Target t) => new() { ["kind"] = t.Kind, ["sub"] = t.Sub, ["name"] = t.Name };
    static Target TargetOf(JsonNode? n) => n is JsonObject o
        ? new Target { Kind = o["kind"]?.GetValue<string>() is { Length: > 0 } k ? k : "direct", Sub = o["sub"]?.GetValue<string>() ?? "", Name = o["name"]?.GetValue<string>() ?? "" }
        : new Target();
    static JsonArray Strings(IEnumerable<string> list) => new(list.Select(x => JsonValue.Create(x)).ToArray());
    /// <summary>
    /// Non-string, null and empty elements are dropped, so ["a", 1, ""] gives ["a"].
    /// </summary>
    static List<string> StringList(JsonNode? n) => (n as JsonArray ?? new JsonArray()).Select(x => x is JsonValue v && v.TryGetValue(out string? t) ? t : null).Where(t => !string.IsNullOrEmpty(t)).Select(t => t!).ToList();
    /// <summary>
    /// Returns the fallback for a missing key or a non-boolean value such as the string "true".
    /// </summary>
    static bool Bool(JsonObject o, string key, bool fallback) => o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    /// <summary>
    /// TLS is not used as a proxy, and a zero connection lifetime means each request opens a fresh
    /// connection.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        PooledConnectionLifetime = TimeSpan.Zero, // новое подключение на каждый запрос, tls не даёт цепляться за kill-switch
                                                  // v4 на v4, иначе на двойном стеке уходит v6 и kill-switch может потерять это подключение
        ConnectCallback = async (ctx, ct) =>
        {
            // Only IPv4 addresses are resolved, so a host that only has IPv6 addresses fails to
            // connect.
            var addrs = await System.Net.Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, System.Net.Sockets.AddressFamily.InterNetwork, ct);
            var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
            // The NetworkStream takes ownership of the socket; on any connect failure the socket
            // is disposed here before rethrowing.
            try { await s.ConnectAsync(addrs, ctx.DnsEndPoint.Port, ct); return new System.Net.Sockets.NetworkStream(s, ownsSocket: true); }
            catch { s.Dispose(); throw; }
        },
        ConnectTimeout = TimeSpan.FromSeconds(8),
    })
    { Timeout = TimeSpan.FromSeconds(20) };

    // отправляет зашифрованную выгрузку, возвращает код из 12 символов, повторяет если номер занят
    public static async Task<string> Send(JsonObject data)
    {
        var plain = Encoding.UTF8.GetBytes(data.ToJsonString());
        // A 409 means the id is taken, so a new id and key are drawn; after five conflicts it
        // throws, and any other failure status throws through EnsureSuccessStatusCode.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var id = Random(4);
            var key = Random(8);
            // The plaintext is encrypted again on each attempt because the key depends on both id
            // and key.
            var body = Encrypt(plain, id, key);
            using var request = new ByteArrayContent(body);
            request.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var response = await Http.PutAsync(BaseUrl + id, request);
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict) continue;
            response.EnsureSuccessStatusCode();
            var code = id + key;
            // For example, id "AB3D" and key "EFGH7KMN" give "AB3D-EFGH-7KMN".
            return $"{code[..4]}-{code[4..8]}-{code[8..]}";
        }
        throw new InvalidOperationException("no free slot");
    }

    // приводит введённый код к виду без разделителей и в верхнем регистре
    public static string? Normalize(string text)
    {
        var code = new string(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return code.Length == 12 && code.All(ch => Alphabet.Contains(ch)) ? code : null;
    }

    // забирает и расшифровывает, null если кода нет или истёк
    public static async Task<JsonObject?> Receive(string code)
    {
        // Expects a normalized 12-character code; a shorter string throws on the slice.
        var id = code[..4];
        var key = code[4..];
        using var resp = await Http.GetAsync(BaseUrl + id);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsByteArrayAsync();
        // A wrong key or altered body makes AesGcm throw a CryptographicException, not return
        // null.
        var plain = Decrypt(body, id, key);
        return JsonNode.Parse(plain) as JsonObject;
    }

    static string Random(int length)
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    /// <summary>
    /// The id acts as salt, so the same key part under different ids yields different 32-byte
    /// AES-256 keys.
    /// </summary>
    static byte[] Key(string id, string key) => Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes("dorsarex-transfer:" + id), Rounds, HashAlgorithmName.SHA256, 32);

    static byte[] Encrypt(byte[] plain, string id, string key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(Key(id, key), 16))
            gcm.Encrypt(nonce, plain, cipher, tag);
        // Layout is 12-byte nonce, ciphertext of the same length as the plaintext, then a 16-byte
        // tag; Decrypt slices the body by these offsets.
        return nonce.Concat(cipher).Concat(tag).ToArray();
    }

    static byte[] Decrypt(byte[] body, string id, string key)
    {
        // 28 is nonce plus tag, the size of an encrypted empty payload.
        if (body.Length < 28) throw new CryptographicException("short data");
        var nonce = body[..12];
        var tag = body[^16..];
        var cipher = body[12..^16];
        var plain = new byte[cipher.Length];
        using (var gcm = new AesGcm(Key(id, key), 16))
            gcm.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    // выгрузка в виде ссылки для qr
    public static string ToQrText(JsonObject data)
    {
        using var ms = new MemoryStream();
        // The deflate stream is disposed before ToArray so its final block is flushed; leaveOpen
        // keeps ms readable.
        using (var zip = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            zip.Write(Encoding.UTF8.GetBytes(data.ToJsonString()));
        // Base64url without padding, which FromQrText restores.
        var b64 = Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return QrPrefix + b64;
    }

    public static JsonObject? FromQrText(string text)
    {
        text = text.Trim();
        if (!text.StartsWith(QrPrefix)) return null;
        var b64 = text[QrPrefix.Length..].Replace('-', '+').Replace('_', '/');
        // Restores padding: a 10-character body gets (4 − 10 % 4) % 4 = 2 '=' signs, giving 12.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        // Invalid base64 or deflate data throws here, whereas a missing prefix returns null above.
        using var zip = new DeflateStream(new MemoryStream(Convert.FromBase64String(b64)), CompressionMode.Decompress);
        using var reader = new StreamReader(zip, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
    }

    // png со ссылкой на выгрузку, null если текст не влез в qr, тогда остаётся только код
    public static byte[]? QrPng(string text)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            // Lowest error correction leaves the most capacity for data; text too long for any QR
            // version throws and is caught below.
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.L);
            // 6 pixels per module, with dark and light colours given as RGBA byte arrays.
            return new PngByteQRCode(data).GetGraphic(6, new byte[] { 16, 12, 28, 255 }, new byte[] { 255, 255, 255, 255 });
        }
        catch { return null; }
    }
}
