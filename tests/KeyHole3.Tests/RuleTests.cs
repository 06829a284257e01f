/*
 * Checks small rules of the Excel add-in: which sign-in failure codes count as temporary and what
 * advice each code yields. It also checks that saved settings survive a round trip and that a
 * damaged settings file falls back to defaults. Number formats must land on the cells a table
 * covers, and Excel-specific values must become plain ones. The settings and format tests share
 * the xUnit collection "add-in", so they never run in parallel with each other. The format test
 * starts Excel and calls AddInTests.AfterMacros between applying formats and reading them back.
 */
using ExcelDna.Integration;
using KeyHoleDataModel;

namespace KeyHole3.Tests;

public class LoginHelpTests
{
    /// <summary>
    /// Only the four listed codes are expected to be temporary; 401 (an HTTP authorization refusal)
    /// and a null code are not.
    /// </summary>
    [Theory]
    [InlineData("network_error", true)]
    [InlineData("http_503", true)]
    [InlineData("http_429", true)]
    [InlineData("http_408", true)]
    [InlineData("http_401", false)]
    [InlineData(null, false)]
    public void OnlyNetworkAndServerTroubleIsTemporary(string code, bool temporary)
    {
        Assert.Equal(temporary, LoginHelp.IsTemporary(code));
    }

    [Fact]
    public void AdviceFollowsTheCode()
    {
        // A wrong password offers both sign-in and reset even though the caller passed offerReset
        // false, so this code turns the reset offer on by itself.
        var wrongPassword = LoginHelp.Describe("invalid_credentials", "bad", offerReset: false);
        Assert.True(wrongPassword.OfferSignIn && wrongPassword.OfferReset);

        // A refused token offers sign-in again but leaves reset off unless the caller asks for it,
        // as the next assert checks with offerReset true and a null message.
        var refused = LoginHelp.Describe("invalid_token", "Refresh token revoked", offerReset: false);
        Assert.Equal((true, false), (refused.OfferSignIn, refused.OfferReset));
        Assert.True(LoginHelp.Describe("invalid_token", null, offerReset: true).OfferReset);

        // A network failure offers no new sign-in, and the message passed in is kept in the advice
        // text.
        var offline = LoginHelp.Describe("network_error", "Could not reach the server", offerReset: false);
        Assert.False(offline.OfferSignIn);
        Assert.Contains("Could not reach the server", offline.Text);

        // With an empty message, the text for account_locked still contains the raw code.
        Assert.Contains("account_locked", LoginHelp.Describe("account_locked", "", offerReset: false).Text);
    }
}

[Collection("add-in")]
public class SessionStoreTests
{
    [Fact]
    public void SettingsRoundTripAndADamagedFileGivesDefaults()
    {
        var store = new SessionStore();
        // Every field is set away from what the damaged-file defaults give (Server null,
        // KeepSignedIn true, Welcomed false), so the round trip can't pass by falling back to
        // defaults.
        store.SaveSettings(new SessionStore.Settings { Server = "dev", Email = "ann@example.org", KeepSignedIn = false, LoggingLevel = "Debug", UpdateIntervalMs = 250, Welcomed = true });
        var loaded = store.LoadSettings();
        Assert.Equal(("dev", "ann@example.org", false, "Debug", 250, true),
            (loaded.Server, loaded.Email, loaded.KeepSignedIn, loaded.LoggingLevel, loaded.UpdateIntervalMs, loaded.Welcomed));

        // Overwrites settings.json under the application data folder with text that is not valid
        // JSON; LoadSettings must then return defaults instead of throwing.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen", "settings.json"), "{ damaged");
        var defaults = store.LoadSettings();
        Assert.Equal((null, true, false), (defaults.Server, defaults.KeepSignedIn, defaults.Welcomed));
    }
}

[Collection("add-in")]
public class FormatTests
{
    [Fact]
    public void FormatsLandWhereTheTableLanded()
    {
        var excel = ExcelApp.Start();
        var sheet = excel.ActiveSheet;
        // The expected numbers match C2:D4 read as zero-based row 1, zero-based column 2, 3 rows
        // and 2 columns, on the named book and sheet.
        var place = Formats.PlaceOf(sheet.Range["C2:D4"].Reference);
        Assert.Equal(new Formats.Place("[Book1]Sheet1", 1, 2, 3, 2), place);

        // A format with no row (column 0) is expected to cover the whole column, and r=1,c=1
        // covers one cell. Column 2 and row 3 lie outside the 3 by 2 table, and the asserts on
        // E2:E4 and C5 expect them to leave no mark.
        Formats.Apply(place, new()
        {
            new CellFormat { c = 0, f = "0.00" },
            new CellFormat { r = 1, c = 1, f = "0%" },
            new CellFormat { c = 2, f = "@" },
            new CellFormat { r = 3, c = 0, f = "@" },
        }, 3, 2);
        AddInTests.AfterMacros();

        Assert.Equal("0.00", sheet.Range["C2:C4"].NumberFormat);
        Assert.Equal("0%", sheet.Range["D3"].NumberFormat);
        // D2 stays General because the single-cell format in column D touches only table row 1,
        // which is D3.
        Assert.Equal("General", sheet.Range["D2"].NumberFormat);
        Assert.Equal("General", sheet.Range["E2:E4"].NumberFormat);
        Assert.Equal("General", sheet.Range["C5"].NumberFormat);
    }

    [Fact]
    public void PlainValuesCarryNoExcelTypes()
    {
        // Excel's empty marker becomes null and an error value becomes its display text, so the
        // result holds only plain .NET values.
        var plain = EvlaRenFunctions.ToPlainValues(new object[,] { { 1.5, ExcelEmpty.Value, ExcelError.ExcelErrorDiv0 } });
        Assert.Equal(new object[,] { { 1.5, null, "#DIV/0!" } }, plain);
    }
}
