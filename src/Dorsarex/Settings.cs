/*
 * Holds everything the app saves: subscriptions with their servers, locally added servers, the
 * current selection and the routing choices. They are kept as one indented JSON file in the user's
 * application-data folder. Load reads the whole object and Save writes it back whole, so callers
 * change the object in memory and then call Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dorsarex;

public class Settings
{
    /// <summary>
    /// This is a public mutable static, so each Load and Save uses whatever path it holds when it
    /// is called.
    /// </summary>
    public static string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorsarex", "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public List<SubEntry> Subscriptions { get; set; } = new();
    public List<ServerEntry> Local { get; set; } = new();
    /// <summary>The subscription's URL, "" for Local.</summary>
    public string SelectedSub { get; set; } = "";
    /// <summary>The server's name, "" for none.</summary>
    public string SelectedServer { get; set; } = "";
    public RoutingSettings Routing { get; set; } = new();

    /// <summary>
    /// A missing file gives defaults. A file that holds JSON null also gives defaults through the
    /// ?? fallback, while malformed JSON throws.
    /// </summary>
    public static Settings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        // The folder is created first so the first save on a new machine succeeds; the call does
        // nothing if the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
    }

    public static string DefaultLabel(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}

public class SubEntry
{
    public string Url { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>The label was given, so an update keeps it.</summary>
    public bool TitleSet { get; set; }
    public List<ServerEntry> Servers { get; set; } = new();
}

public class ServerEntry
{
    public string Name { get; set; } = "";
    /// <summary>An Xray outbound.</summary>
    public JsonObject? Outbound { get; set; }
}

public class RoutingSettings
{
    /// <summary>
    /// Only Private starts on, so new settings send private addresses direct.
    /// </summary>
    public bool Private { get; set; } = true;
    public bool Telegram { get; set; }
    public bool Ru { get; set; }
    public bool Ads { get; set; }
    public Target RuTarget { get; set; } = new();
    public List<CountryEntry> Countries { get; set; } = new();
    public List<UserRule> Rules { get; set; } = new();
    public JsonObject? Dns { get; set; }
    public bool IPv6 { get; set; }
}

public class CountryEntry
{
    public string Code { get; set; } = "";
    public bool Enabled { get; set; }
    public Target Target { get; set; } = new();
}

public class UserRule
{
    public string Label { get; set; } = "";
    public List<string> Domains { get; set; } = new();
    public List<string> Ips { get; set; } = new();
    public string Port { get; set; } = "";
    public string Network { get; set; } = "tcp,udp";
    public List<string> Protocols { get; set; } = new();
    public List<string> Processes { get; set; } = new();
    public Target Target { get; set; } = new();
}

/// <summary>Where traffic goes: "direct", "proxy" (the current server),
/// "block", or "server" (Sub and Name name one server).</summary>
public class Target
{
    public string Kind { get; set; } = "direct";
    /// <summary>
    /// With Kind "server", an empty Sub picks the server from Local, as SelectedSub does.
    /// </summary>
    public string Sub { get; set; } = "";
    public string Name { get; set; } = "";
}
