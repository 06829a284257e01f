namespace KeyHole3;

/// <summary>
/// What a failed sign-in or session means for the user, from the code that the session
/// (network_error, not_authenticated, http_NNN) or the server (invalid_credentials,
/// invalid_token) answered.
/// </summary>
internal static class LoginHelp
{
    public sealed record Advice(string Title, string Text, bool OfferSignIn, bool OfferReset);

    /// <summary>No answer, a timeout, or a busy or failing server: worth trying again later.</summary>
    public static bool IsTemporary(string? code) =>
        code is "network_error" or "http_408" or "http_429" || code?.StartsWith("http_5") == true;

    /// <summary>
    /// Advice for a failure. A wrong password always offers the reset; <paramref name="offerReset"/>
    /// offers it for the other codes too.
    /// </summary>
    public static Advice Describe(string? code, string? message, bool offerReset)
    {
        var said = string.IsNullOrWhiteSpace(message) ? "" : " The server said: " + message.Trim();
        if (IsTemporary(code))
            return new("Can't reach EvlaRen right now", "Check your internet connection and try again in a moment." + said, false, offerReset);
        return code switch
        {
            "invalid_credentials" => new("Wrong email or password", "Check them and try again, or reset your password on the web site.", true, true),
            "invalid_token" or "not_authenticated" => new("Please sign in again", "Your sign-in has ended: it expired, or you signed out somewhere else.", true, offerReset),
            _ => new("Sign-in didn't work", $"The sign-in was refused ({code ?? "no reason given"})." + said, true, offerReset),
        };
    }
}
