using System;
using System.Collections.Generic;

namespace KeyHoleDataModel;

/// <summary>
/// The server a client talks to. <see cref="Default"/> is production; the
/// KEYHOLE_SERVER environment variable switches clients to "dev" or a URL
/// for local development without a rebuild.
/// </summary>
public sealed class KeyHoleServerEndpoint
{
    /// <summary>API path used when an address gives none.</summary>
    public const string DefaultApiPath = "api";

    /// <summary>Port of the local development server (the Dev preset).</summary>
    public const int DevPort = 8088;

    /// <summary>The endpoint chosen by KEYHOLE_SERVER=dev|https://host[:port/path], else production.</summary>
    public static KeyHoleServerEndpoint Default
    {
        // The variable is read on every access, so changing it affects the next client created,
        // not existing ones.
        get
        {
            var env = Environment.GetEnvironmentVariable("KEYHOLE_SERVER");
            return string.IsNullOrWhiteSpace(env) ? Production : Parse(env);
        }
    }

    /// <summary>Production.</summary>
    public static KeyHoleServerEndpoint Production { get; } = new(
        "Production",
        new UriBuilder("https", "app.service.example", -1, DefaultApiPath).Uri);

    /// <summary>Local development server on this PC.</summary>
    public static KeyHoleServerEndpoint Dev { get; } = new(
        "Dev (this PC)",
        new UriBuilder("http", "localhost", DevPort, DefaultApiPath).Uri);

    /// <summary>Presets for a settings dropdown; anything else is a custom address.</summary>
    public static IReadOnlyList<KeyHoleServerEndpoint> Presets { get; } = new[] { Production, Dev };

    /// <summary>Display label.</summary>
    public string Name { get; }

    /// <summary>API root, e.g. http://localhost:8088/api.</summary>
    public Uri ApiBase { get; }

    /// <summary>API root as a string, without trailing slash.</summary>
    public string BaseURL => ApiBase.GetLeftPart(UriPartial.Path).TrimEnd('/');

    /// <summary>Chat endpoint root: same host and path, scheme switched to ws/wss.</summary>
    public string BaseWSURL => new UriBuilder(ApiBase)
    {
        Scheme = ApiBase.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        Port = ApiBase.IsDefaultPort ? -1 : ApiBase.Port,
    }.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

    /// <summary>Whether API and chat ride TLS.</summary>
    public bool IsSecure => ApiBase.Scheme == Uri.UriSchemeHttps;

    private KeyHoleServerEndpoint(string name, Uri apiBase)
    {
        Name = name;
        ApiBase = apiBase;
    }

    /// <summary>
    /// Parses a settings value: a preset's name or its first word ("Production", "Dev"), or a
    /// server address — scheme defaulting to https, the path to "api". Query and fragment are dropped.
    /// </summary>
    public static KeyHoleServerEndpoint Parse(string text)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0)
            throw new ArgumentException("No server address given");

        foreach (var preset in Presets)
        {
            // The first word lets "dev" match "Dev (this PC)"; the comparison ignores case.
            if (string.Equals(t, preset.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, preset.Name.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
                return preset;
        }

        if (!Uri.TryCreate(t.Contains("://") ? t : "https://" + t, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || string.IsNullOrEmpty(uri.Host))
            throw new ArgumentException($"'{text}' is not a valid server address "
                + $"(expected e.g. app.service.example or http://localhost:{DevPort})");

        // Slashes around the path are trimmed, so "/v2/" becomes "v2" and "/" falls back to "api".
        var path = uri.AbsolutePath.Trim('/');
        var api = new UriBuilder(uri)
        {
            Path = path.Length == 0 ? DefaultApiPath : path,
            Query = string.Empty,
            Fragment = string.Empty,
        };
        // Every parsed address is named "Custom", which ToSetting and ToString use to tell it from
        // a preset.
        return new KeyHoleServerEndpoint("Custom", api.Uri);
    }

    /// <summary>A settings form's fields: host, port (0 or negative means the scheme default), API path, https flag.</summary>
    public static KeyHoleServerEndpoint FromParts(string host, int port, string apiPath, bool https)
    {
        // Port -1 tells UriBuilder to use the scheme's default, so 0 with https yields no explicit
        // :443.
        var b = new UriBuilder(https ? "https" : "http", host.Trim(),
                           port > 0 ? port : -1,
                           string.IsNullOrWhiteSpace(apiPath) ? DefaultApiPath : apiPath.Trim('/'));
        // Going back through Parse applies the same validation and path normalisation as typed
        // addresses.
        return Parse(b.Uri.ToString());
    }

    /// <summary>What to persist: the preset's name for the presets, else the base URL.</summary>
    public string ToSetting() => Name == "Custom" ? BaseURL : Name;

    public override string ToString() => Name == "Custom" ? BaseURL : $"{Name} ({BaseURL})";
}
