using System.Diagnostics;
using KeyHoleDataModel;

namespace KeyHole3;

/// <summary>The account pages on the chosen server's web site, opened in the browser.</summary>
internal static class AccountSite
{
    public static string CreateAccount(KeyHoleServerEndpoint server) => new Uri(server.ApiBase, "/signup").ToString();

    public static string ResetPassword(KeyHoleServerEndpoint server) => new Uri(server.ApiBase, "/reset_password").ToString();

    /// <summary>Opens a page in the default browser; a failure only goes to the log.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { EvlaRen.AddLog($"{DateTime.Now:HH:mm:ss} Could not open {url}: {e.Message}"); }
    }
}
