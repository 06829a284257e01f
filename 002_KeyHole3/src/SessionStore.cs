using System.IO;
using System.Security.Cryptography;
using System.Text;

using KeyHoleDataModel;

using Newtonsoft.Json;

namespace KeyHole3;

/// <summary>
/// Where the add-in is pointed and - when the user has opted in - the session's refresh
/// token, so that a sign-in survives closing Excel.
/// </summary>
/// <remarks>
/// Stored under %APPDATA% with the token encrypted using Windows Data Protection.
/// </remarks>
internal sealed class SessionStore
{
    public sealed class Settings
    {
        public string? Server { get; set; }
        public string? Email { get; set; }
        public bool KeepSignedIn { get; set; } = true;
        public string? LoggingLevel { get; set; }
        public int? UpdateIntervalMs { get; set; }
        /// <summary>
        /// Set once the user has been welcomed or has signed in.
        /// </summary>
        public bool Welcomed { get; set; }
    }

    /// <summary>Per-user state, beside the stream cache.</summary>
    private string SettingsFile => Path.Combine(_folder, "settings.json");
    private string SessionFile => Path.Combine(_folder, "session.dat");

    private readonly object _lock = new();
    private readonly string _folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvlaRen.KeyHole.session.v1");

    public Settings LoadSettings()
    {
        // Missing, empty or unreadable settings all give defaults, so start-up never fails on this
        // file; KeepSignedIn then defaults to true.
        try { return File.Exists(SettingsFile) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsFile)) ?? new Settings() : new Settings(); }
        catch (Exception e) { EvlaRen.AddLog($"SessionStore.LoadSettings failed: {e}"); return new Settings(); }
    }

    public void SaveSettings(Settings settings)
    {
        var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
        try
        {
            // The lock covers only directory creation; the file writes themselves are not
            // serialised by it.
            lock (_lock) { Directory.CreateDirectory(_folder); }
            File.WriteAllText(SettingsFile, json);
        }
        catch (Exception e) { EvlaRen.AddLog($"SessionStore.SaveSettings failed: {e}"); }
    }

    /// <summary>Tied to the server that issued it - never give one server's token to another.</summary>
    public void SaveRefreshToken(KeyHoleServerEndpoint server, string refreshToken)
    {
        // "BaseURL\nTOKEN" - the server never contains a line feed, so this parses back unambiguously
        var data = Encoding.UTF8.GetBytes(server.BaseURL + "\n" + refreshToken);
        try
        {
            lock (_lock) { Directory.CreateDirectory(_folder); }
            // The payload is bound to the current Windows user with the session entropy, so
            // another account cannot decrypt the file.
            File.WriteAllBytes(SessionFile, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) { EvlaRen.AddLog($"SessionStore.SaveRefreshToken failed: {e}"); }
    }

    public string? LoadRefreshToken(KeyHoleServerEndpoint server)
    {
        try
        {
            if (!File.Exists(SessionFile)) { return null; }
            var data = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), Entropy, DataProtectionScope.CurrentUser);
            var parts = Encoding.UTF8.GetString(data).Split('\n', 2);
            // A mismatched server, a missing separator or an empty token all read as no saved
            // session.
            return parts.Length == 2 && parts[0] == server.BaseURL && parts[1].Length > 0 ? parts[1] : null;
        }
        catch (Exception e) { EvlaRen.AddLog($"SessionStore.LoadRefreshToken failed: {e}"); return null; }
    }

    public void ClearSession()
    {
        // File.Delete does not throw when the file is already absent, so repeated clears are
        // harmless.
        try { File.Delete(SessionFile); }
        catch (Exception e) { EvlaRen.AddLog($"SessionStore.ClearSession failed: {e}"); }
    }
}
