using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using DictionaryCatalog;

namespace App;

/// <summary>
/// The files of the Tizen TV companion widget (its manifest and a launcher page) and the "seed"
/// addresses the launcher tries to reach this PC's LAN server at. The launcher opens the first
/// seed whose server answers; the caption page itself is served by ClientHub.
/// </summary>
public static class SeedBundleBuilder
{
    /// <summary>The Tizen package id: exactly 10 letters or digits.</summary>
    public const string PackageId = "PS5Transl8";

    public const int DefaultPort = 8787;

    /// <summary>
    /// Known URLs first (in order, without repeats), then this PC's LAN addresses on port, preferred
    /// addresses before the others; loopback is never a seed, since the TV cannot reach it.
    /// </summary>
    public static IReadOnlyList<string> DiscoverSeedUrls(int port, IReadOnlyList<string>? knownUrls)
    {
        var effectivePort = port is > 0 and <= 65535 ? port : DefaultPort;
        var seeds = new List<string>();
        void Add(string url)
        {
            var trimmed = url.Trim().TrimEnd('/');
            if (trimmed.Length == 0) return;
            if (!seeds.Any(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase)))
                seeds.Add(trimmed);
        }

        foreach (var url in knownUrls ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(url)) Add(url);
        }

        var inventory = ClientHub.DiscoverLanAddresses();
        foreach (var ip in inventory.PreferredLanIps.Concat(inventory.AllLocalIps))
        {
            if (IPAddress.TryParse(ip, out var address) && IPAddress.IsLoopback(address)) continue;
            Add($"http://{ip}:{effectivePort}");
        }
        return seeds;
    }

    /// <summary>
    /// The widget's files, keyed by path in the package: config.xml (version 1.0.built; legacy
    /// Tizen before 3.0 gets the older required version) and index.html (the launcher, carrying the
    /// seeds: each extra host, as a URL with the default port when it names none, then this PC's
    /// addresses).
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> BuildBundle(int built, IEnumerable<string>? extraSeedHosts, bool legacy)
    {
        var extra = (extraSeedHosts ?? Array.Empty<string>())
            .Where(static h => !string.IsNullOrWhiteSpace(h))
            .Select(static h => ToSeedUrl(h.Trim()))
            .ToList();
        var seeds = DiscoverSeedUrls(DefaultPort, extra);
        var version = $"1.0.{Math.Clamp(built, 0, 65535)}";

        var config = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <widget xmlns="http://www.w3.org/ns/widgets" xmlns:tizen="http://tizen.org/ns/widgets" id="http://{PackageId.ToLowerInvariant()}.local/companion" version="{version}" viewmodes="maximized">
              <tizen:application id="{PackageId}.Companion" package="{PackageId}" required_version="{(legacy ? "2.4" : "3.0")}"/>
              <content src="index.html"/>
              <feature name="http://tizen.org/feature/screen.size.all"/>
              <name>PS5 Translator</name>
              <access origin="*" subdomains="true"/>
              <tizen:privilege name="http://tizen.org/privilege/internet"/>
              <tizen:profile name="tv-samsung"/>
              <tizen:setting screen-orientation="landscape" context-menu="disable" background-support="disable" encryption="disable" install-location="auto" hwkey-event="enable"/>
            </widget>
            """;

        var seedJson = JsonSerializer.Serialize(seeds);
        var index = $$"""
            <!DOCTYPE html>
            <html>
            <head><meta charset="utf-8"><title>PS5 Translator</title></head>
            <body style="background:#000;color:#ccc;font:28px sans-serif">
            <p id="s">Looking for PS5 Translator on this network…</p>
            <script>
            var seeds = {{seedJson}};
            var build = {{built}};
            function tryAt(i) {
              if (i >= seeds.length) { document.getElementById('s').textContent = 'PS5 Translator was not found. Start its LAN server on the PC, then open this app again.'; setTimeout(function () { tryAt(0); }, 5000); return; }
              var xhr = new XMLHttpRequest();
              var done = false;
              xhr.open('GET', seeds[i] + '/state.json', true);
              xhr.timeout = 1500;
              xhr.onload = function () { if (done) return; done = true; if (xhr.status === 200 || xhr.status === 403) { location.replace(seeds[i] + '/'); } else { tryAt(i + 1); } };
              xhr.onerror = xhr.ontimeout = function () { if (done) return; done = true; tryAt(i + 1); };
              xhr.send();
            }
            tryAt(0);
            </script>
            </body>
            </html>
            """;

        return new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["config.xml"] = new UTF8Encoding(false).GetBytes(config),
            ["index.html"] = new UTF8Encoding(false).GetBytes(index),
        };
    }

    private static string ToSeedUrl(string host)
    {
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return host;
        // A bare host (or host:port) becomes an http URL; without a port the default one is used.
        return Uri.TryCreate("http://" + host, UriKind.Absolute, out var uri) && !host.Contains(':')
            ? $"http://{uri.Host}:{DefaultPort}"
            : "http://" + host;
    }
}
