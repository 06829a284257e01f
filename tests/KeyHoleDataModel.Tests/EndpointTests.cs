/*
 * Checks how KeyHoleServerEndpoint turns text into server addresses. Preset names, bare host
 * names, full URLs and form fields all go through the same parsing, which adds a scheme and an
 * /api path when they are missing and derives the WebSocket address from the HTTP one. The last
 * test sets KEYHOLE_SERVER and restores it in finally, because Default follows the variable each
 * time it is read.
 */
namespace KeyHoleDataModel.Tests;

public class EndpointTests
{
    [Fact]
    public void PresetsAreFoundByNameOrFirstWord()
    {
        // Both the padded lower-case name and the full display label return the same preset
        // instance, so a saved label parses back to it.
        Assert.Same(KeyHoleServerEndpoint.Dev, KeyHoleServerEndpoint.Parse(" dev "));
        Assert.Same(KeyHoleServerEndpoint.Dev, KeyHoleServerEndpoint.Parse("Dev (this PC)"));
        Assert.Equal("http://localhost:8088/api", KeyHoleServerEndpoint.Dev.BaseURL);
        Assert.Equal("Dev (this PC)", KeyHoleServerEndpoint.Dev.ToSetting());
    }

    [Fact]
    public void AddressesDefaultToHttpsAndTheApiPath()
    {
        // With no scheme the host gets https and the /api path, and IsSecure then gives wss for
        // sockets.
        var bare = KeyHoleServerEndpoint.Parse("keyhole.example.org");
        Assert.Equal("https://keyhole.example.org/api", bare.BaseURL);
        Assert.True(bare.IsSecure);
        Assert.Equal("wss://keyhole.example.org/api", bare.BaseWSURL);
        Assert.Equal(bare.BaseURL, bare.ToSetting());

        // The trailing slash, query and fragment are stripped, while the explicit http scheme,
        // port and path are kept, giving ws for sockets.
        var custom = KeyHoleServerEndpoint.Parse("http://127.0.0.1:9000/v2/?x=1#top");
        Assert.Equal("http://127.0.0.1:9000/v2", custom.BaseURL);
        Assert.Equal("ws://127.0.0.1:9000/v2", custom.BaseWSURL);
        Assert.False(custom.IsSecure);
    }

    [Fact]
    public void FormPartsGoThroughTheSameRules()
    {
        // Port 0 puts no port in the URL, an empty path becomes /api, padding is trimmed, and the
        // last argument picks https (true) or http (false).
        Assert.Equal("https://h.example/api", KeyHoleServerEndpoint.FromParts(" h.example ", 0, "", true).BaseURL);
        Assert.Equal("http://h.example:8123/v1", KeyHoleServerEndpoint.FromParts("h.example", 8123, "/v1/", false).BaseURL);
    }

    /// <summary>
    /// An empty string and a non-HTTP scheme both throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ftp://files.example")]
    public void BadAddressesAreRefused(string text)
    {
        Assert.Throws<ArgumentException>(() => KeyHoleServerEndpoint.Parse(text));
    }

    [Fact]
    public void TheEnvironmentVariableChoosesTheDefault()
    {
        var saved = Environment.GetEnvironmentVariable("KEYHOLE_SERVER");
        try
        {
            Environment.SetEnvironmentVariable("KEYHOLE_SERVER", "dev");
            Assert.Same(KeyHoleServerEndpoint.Dev, KeyHoleServerEndpoint.Default);
            Environment.SetEnvironmentVariable("KEYHOLE_SERVER", "http://127.0.0.1:8099");
            Assert.Equal("http://127.0.0.1:8099/api", KeyHoleServerEndpoint.Default.BaseURL);
            Environment.SetEnvironmentVariable("KEYHOLE_SERVER", null);
            // With the variable removed, Default falls back to the Production preset.
            Assert.Same(KeyHoleServerEndpoint.Production, KeyHoleServerEndpoint.Default);
        }
        finally
        {
            Environment.SetEnvironmentVariable("KEYHOLE_SERVER", saved);
        }
    }
}
