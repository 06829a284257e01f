/*
 * Holds the ordered list of TableElement cells that Diff produces and that TableOfData.Update
 * replays. Differences returns the live list, not a copy, and GetEnumerator lets foreach run over
 * the object directly.
 */
using KeyHoleDataModel;
using Newtonsoft.Json;

internal class DifferenceException : Exception
{
    public DifferenceException(string message) : base(message)
    {
    }
}

public class TableOfDataImplDifference
{
    private List<TableElement> _cell_differences = new List<TableElement>();
    public bool Empty => _cell_differences.Count == 0;
    public TableOfDataImplDifference()
    {
    }

    public void AddDifference(TableElement cd)
    {
        _cell_differences.Add(cd);
    }

    public void AddDifferences(List<TableElement> cds)
    {
        _cell_differences.AddRange(cds);
    }

    public List<TableElement> Differences()
    {
        return _cell_differences;
    }



    /// <summary>
    /// Produces one JSON string per element, in the order the elements were added.
    /// </summary>
    public List<string> SerializeJson()
    {
        List<string> jsonStrings = new List<string>();
        foreach (TableElement cellDiff in _cell_differences)
        {
            var json = JsonConvert.SerializeObject(cellDiff);
            jsonStrings.Add(json);
        }
        return jsonStrings;
    }
    public IEnumerator<TableElement> GetEnumerator()
    {
        return _cell_differences.GetEnumerator();
    }


}
