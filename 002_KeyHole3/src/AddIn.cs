using ExcelDna.Integration;

namespace KeyHole3;

/// <summary>Excel loads the add-in through this class: opening starts EvlaRen, closing stops it.</summary>
public sealed class AddIn : IExcelAddIn
{
    public void AutoOpen() => EvlaRen.Start();

    public void AutoClose() => EvlaRen.Stop();
}
