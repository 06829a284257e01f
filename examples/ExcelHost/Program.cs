// Does Excel's part for the add-in, and no more: loads it, signs in as the Sign In dialog does,
// publishes a small priced table, listens to it elsewhere on the sheet and prints the sheet.
// Start the server stand-in first and set KEYHOLE_SERVER=dev (see README.md).
using System.Globalization;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using KeyHole3;
using KeyHoleDataModel;

// Without two command-line arguments the run signs in with the built-in pair; otherwise args[0] is
// the email and args[1] the password.
var (email, password) = args.Length >= 2 ? (args[0], args[1]) : ("ann@example.org", "ann-password");
var excel = ExcelApp.Start();
// Load hands back the add-in's ribbon typed only as ExcelRibbon, so the cast is needed to reach
// OnLoad and GetLabel.
var ribbon = (Ribbon)excel.Load(typeof(AddIn).Assembly)!;
ribbon.OnLoad(new RibbonUI());
string Labels() => string.Join(" | ", new[] { "signIn", "who", "streaming" }.Select(id => ribbon.GetLabel(new Control(id))));
Console.WriteLine("Ribbon: " + Labels());

var signIn = await EvlaRen.SignInAsync(KeyHoleServerEndpoint.Default, email, password, keepSignedIn: false);
Console.WriteLine(signIn.success ? "Signed in as " + email : $"Sign-in failed: {signIn.code} {signIn.message}");
// A failed sign-in still unloads the add-in before the program ends with exit code 1.
if (!signIn.success) { excel.Unload(); return 1; }

var sheet = excel.ActiveSheet;
(sheet.Range["A1"].Formula, sheet.Range["B1"].Formula) = ("Item", "Price");
(sheet.Range["A2"].Formula, sheet.Range["B2"].Formula) = ("Tea", "1.5");
(sheet.Range["A3"].Formula, sheet.Range["B3"].Formula) = ("Cake", "2.25");
// This format is set so that the later wait can check that it reappears on the listened copy at
// E5:E6.
sheet.Range["B2:B3"].NumberFormat = "0.00";
sheet.Range["D1"].Formula = "=XLS.PUBLISH(\"menu\", A1:B3)";
sheet.Range["D2"].Formula = "=XLS.STREAMID(\"menu\")";
// The wait ends once D2 holds text that parses as a GUID; the id is then read from D2 and written
// into the other formulas.
await Until(() => Guid.TryParse(sheet.Range["D2"].Value as string, out _), "the stream id");

var id = (string)sheet.Range["D2"].Value!;
sheet.Range["D4"].Formula = $"=XLS.LISTEN(\"{id}\")";
sheet.Range["G1"].Formula = $"=XLS.LISTENCELL(\"{id}\", 2, 2)";
sheet.Range["G2"].Formula = $"=XLS.LASTUPDATE(\"{id}\")";
sheet.Range["G2"].NumberFormat = "hh:mm:ss";
sheet.Range["G3"].Formula = $"=XLS.STREAMSTATE(\"{id}\")";
sheet.Range["G4"].Formula = "=XLS.STATUS()";
sheet.Range["G5"].Formula = "=XLS.VERSION()";
// The listened table spills from D4 in the shape of A1:B3, three rows by two columns, so it covers
// D4:E6; B3's 2.25 lands at E6 and B2:B3's format lands on E5:E6. G2 must hold a number, the
// serial time, and G3 must hold text starting with Live.
await Until(() => Equals(sheet.Range["E6"].Value, 2.25) && Equals(sheet.Range["E5:E6"].NumberFormat, "0.00")
    && sheet.Range["G2"].Value is double && (sheet.Range["G3"].Value as string ?? "").StartsWith("Live"), "the listened table");
Print("The sheet, with the listened table at D4:");

// This is a constant, not a formula, so the cell takes the number 1.75. The next wait expects E5,
// B2's place in the copy, and G1 to follow it.
sheet.Range["B2"].Formula = "1.75";
await Until(() => Equals(sheet.Range["E5"].Value, 1.75) && Equals(sheet.Range["G1"].Value, 1.75), "the change");
Print("After B2 changed to 1.75:");
Console.WriteLine("Ribbon: " + Labels());

excel.Unload();
Console.WriteLine("Add-in unloaded.");
return 0;

// Excel recalculates until the values have arrived.
async Task Until(Func<bool> arrived, string what)
{
    // This tries up to 150 rounds 200 ms apart, about 30 seconds in all. Each round recalculates
    // first, because formula cells only take new values when Excel calculates.
    for (var tries = 0; tries < 150; tries++)
    {
        excel.Calculate();
        if (arrived()) return;
        await Task.Delay(200);
    }
    throw new TimeoutException("No " + what + " - is the server running, and KEYHOLE_SERVER set?");
}

// What Excel shows: each cell's value, and its number format where it has one.
void Print(string title)
{
    Console.WriteLine(title);
    for (var row = 1; row <= 6; row++)
        for (var column = 1; column <= 7; column++)
        {
            var cell = sheet.Cells[row, column];
            // Blank cells and cells holding empty text are left out of the listing.
            if (cell.Value is null or "") continue;
            var format = (string)cell.NumberFormat!;
            // Numbers with a format are shown through it: 1.5 under 0.00 prints 1.50. Under
            // hh:mm:ss the value is read as an OLE date, with h turned into .NET's 24-hour H, so
            // 0.5 prints 12:00:00.
            var shown = cell.Value is double number && format != "General"
                ? (format.Contains('h') ? DateTime.FromOADate(number).ToString(format.Replace('h', 'H')) : number.ToString(format, CultureInfo.InvariantCulture)) + $"  [format {format}]"
                : cell.Value;
            var formula = cell.Formula.StartsWith('=') ? "   <- " + cell.Formula : "";
            // The dollar signs come off the address, so $D$4 prints as D4, padded to four
            // characters.
            Console.WriteLine($"  {cell.Address.Replace("$", ""),-4} {shown}{formula}");
        }
}

/// <summary>
/// Invalidate does nothing, so the ribbon is never redrawn; Labels reads the labels again through
/// GetLabel each time it is called instead.
/// </summary>
sealed class RibbonUI : IRibbonUI
{
    public void Invalidate() { }
}

sealed record Control(string Id) : IRibbonControl;
