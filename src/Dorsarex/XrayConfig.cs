/*
 * Turns the saved settings and the chosen server into an Xray config with outbounds, ordered
 * routing rules and an optional dns section. Build starts with the proxy, direct and block
 * outbounds. The local Tag helper then adds one outbound for each named server that a rule
 * targets. Rules go in a fixed order: user rules, ads, private, Telegram, Russian, then countries.
 * Xray uses the first rule that matches, so earlier rules win.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dorsarex;

// The Xray config, built from the settings when connecting.
public static class XrayConfig
{
    public static JsonObject Build(Settings settings, ServerEntry server)
    {
        var r = settings.Routing;
        var outbounds = new JsonArray(
            Outbound(server, "proxy"),
            new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
            new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
        var rules = new JsonArray();

        // A target's outbound tag; a named server gets an outbound of its own.
        string Tag(Target t)
        {
            if (t.Kind != "server") return t.Kind;
            var tag = "server:" + t.Sub + "/" + t.Name;
            // Several rules naming one server share one outbound. For example, two rules with Sub
            // "" and Name "a" both reuse "server:/a".
            if (outbounds.Any(o => o!["tag"]!.ToString() == tag)) return tag;
            var named = (t.Sub == "" ? settings.Local : settings.Subscriptions.FirstOrDefault(e => e.Url == t.Sub)?.Servers)
                ?.FirstOrDefault(x => x.Name == t.Name);
            // A server that is no longer listed falls back to the current proxy, so no rule points
            // at a tag without an outbound.
            if (named == null) return "proxy";
            outbounds.Add(Outbound(named, tag));
            return tag;
        }
        void Rule(string key, IEnumerable<string> values, Target target)
        {
            rules.Add(new JsonObject { ["type"] = "field", [key] = Strings(values), ["outboundTag"] = Tag(target) });
        }

        foreach (var rule in r.Rules)
        {
            var o = new JsonObject { ["type"] = "field" };
            if (rule.Domains.Count > 0) o["domain"] = Strings(rule.Domains);
            if (rule.Ips.Count > 0) o["ip"] = Strings(rule.Ips);
            if (rule.Port != "") o["port"] = rule.Port;
            // The network is always written, even when it is empty, and defaults to "tcp,udp".
            o["network"] = rule.Network;
            if (rule.Protocols.Count > 0) o["protocol"] = Strings(rule.Protocols);
            if (rule.Processes.Count > 0) o["process"] = Strings(rule.Processes);
            o["outboundTag"] = Tag(rule.Target);
            rules.Add(o);
        }
        if (r.Ads) Rule("domain", ["geosite:category-ads-all"], new Target { Kind = "block" });
        // new Target() has Kind "direct", so private addresses skip the proxy.
        if (r.Private) Rule("ip", ["geoip:private"], new Target());
        if (r.Telegram)
        {
            Rule("domain", ["geosite:telegram"], new Target { Kind = "proxy" });
            Rule("ip", ["geoip:telegram"], new Target { Kind = "proxy" });
        }
        if (r.Ru)
        {
            Rule("domain", ["geosite:category-ru"], r.RuTarget);
            Rule("ip", ["geoip:ru"], r.RuTarget);
        }
        foreach (var country in r.Countries.Where(c => c.Enabled))
            Rule("ip", ["geoip:" + country.Code.ToLowerInvariant()], country.Target);

        var config = new JsonObject { ["outbounds"] = outbounds, ["routing"] = new JsonObject { ["rules"] = rules } };
        // The clone keeps queryStrategy out of the saved Dns. The section is left out only when
        // IPv6 is on and no Dns was saved.
        var dns = r.Dns?.DeepClone() as JsonObject ?? new JsonObject();
        if (!r.IPv6) dns["queryStrategy"] = "UseIPv4";
        if (dns.Count > 0) config["dns"] = dns;
        return config;
    }

    private static JsonObject Outbound(ServerEntry server, string tag)
    {
        // Cloning keeps the tag write off the stored outbound. A server with no outbound gives an
        // object that holds only the tag.
        var o = server.Outbound?.DeepClone() as JsonObject ?? new JsonObject();
        o["tag"] = tag;
        return o;
    }

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode)v).ToArray());
}
