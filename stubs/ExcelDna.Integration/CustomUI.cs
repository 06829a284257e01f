// Stand-in for Excel-DNA's ribbon support (ExcelDna.Integration.CustomUI): Excel reads the ribbon's
// XML from GetCustomUI and calls the callbacks it names; IRibbonUI and IRibbonControl are Excel's.
namespace ExcelDna.Integration.CustomUI;

public abstract class ExcelRibbon
{
    public virtual string GetCustomUI(string RibbonID) => "";
}

public interface IRibbonUI
{
    void Invalidate();
}

public interface IRibbonControl
{
    string Id { get; }
}
