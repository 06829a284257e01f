/*
 * Runs the add-in end to end against a test server. The test signs in, publishes a small range
 * with XLS.PUBLISH and reads its stream id from XLS.STREAMID. It then listens with XLS.LISTEN and
 * checks that the values and number formats appear under the listening cell. The server is shared
 * across the class through the fixture, and the add-in is unloaded in finally even when an
 * assertion fails.
 */
using KeyHoleDataModel.Tests;

namespace KeyHole3.Tests;

[Collection("add-in")]
public class StreamingTests : IClassFixture<TestServer>
{
    private readonly TestServer _server;
    public StreamingTests(TestServer server) => _server = server;

    [Fact]
    public async Task APublishedRangeIsListenedToWithItsNumberFormats()
    {
        var (excel, _) = AddInTests.Load(new SessionStore.Settings { Server = _server.Endpoint.ToSetting(), Welcomed = true });
        try
        {
            Assert.True((await EvlaRen.SignInAsync(_server.Endpoint, "ann", TestServer.Password, keepSignedIn: false)).success);
            var sheet = excel.ActiveSheet;
            sheet.Range["A1"].Formula = "tea";
            sheet.Range["B1"].Formula = "1.5";
            sheet.Range["A2"].Formula = "cake";
            sheet.Range["B2"].Formula = "2";
            sheet.Range["B1:B2"].NumberFormat = "0.00";
            sheet.Range["D1"].Formula = "=XLS.PUBLISH(\"menu\", A1:B2)";
            sheet.Range["D2"].Formula = "=XLS.STREAMID(\"menu\")";
            // Recalculates on each poll until D2 parses as a GUID, since the LISTEN formula below
            // is built from that text.
            await TestServer.Until(() => { excel.Calculate(); return Guid.TryParse(sheet.Range["D2"].Value as string, out _); }, "the stream id");

            sheet.Range["D4"].Formula = $"=XLS.LISTEN(\"{sheet.Range["D2"].Value}\")";
            // The listened table has its top-left at D4, so the published B2 value shows in E5 and
            // A2 in D5.
            await TestServer.Until(() => { excel.Calculate(); return Equals(sheet.Range["E5"].Value, 2.0); }, "the table");
            Assert.Equal("cake", sheet.Range["D5"].Value);
            // The formats are polled separately from the values and without recalculating; only
            // the number column E gets 0.00, and the text column keeps General.
            await TestServer.Until(() => Equals(sheet.Range["E4:E5"].NumberFormat, "0.00"), "the number formats");
            Assert.Equal("General", sheet.Range["D4:D5"].NumberFormat);
            Assert.StartsWith("Publishing 'menu' - ", (string)sheet.Range["D1"].Value);
        }
        finally { excel.Unload(); }
    }
}
