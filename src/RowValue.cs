namespace Rql.Execution;

/// <summary>A row made by select or group-by: column names and the values beside them.</summary>
public class RowValue
{
    public RowValue(string[] columns, object?[] values)
    {
        Columns = columns;
        Values = values;
    }

    public string[] Columns { get; }
    public object?[] Values { get; }
}
