using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;

namespace Synotec.Tests;

/// <summary>
/// The rules the listing, filter, detail and mapping screens rest on: which rows a filter keeps,
/// the order rows sort in, and how a row fills the placeholders of a row line.
/// </summary>
[Collection("App")]
public class DataRowRulesTests
{
    static readonly List<HeaderConfig> Headers = new()
    {
        new HeaderConfig { Name = "Code", DataType = ItemDataType.String },
        new HeaderConfig { Name = "Name", DataType = ItemDataType.String },
        new HeaderConfig { Name = "Count", DataType = ItemDataType.Number },
        new HeaderConfig { Name = "When", DataType = ItemDataType.DateTime },
        new HeaderConfig { Name = "Status", DataType = ItemDataType.String },
    };

    static List<RowData> Rows() => new()
    {
        Row("A1", "beta", "10", "2024-03-01", "OK"),
        Row("A2", "Alpha", "9", "2024-01-15", "Check"),
        Row("A3", "gamma", "", "", "Overdue"),
        Row("A4", "alpha", "9.5", "2024-02-01", "OK"),
    };

    static RowData Row(params string[] cells) => new() { Data = cells.ToList() };

    static string Codes(IEnumerable<RowData> rows) => string.Join(",", rows.Select(r => r.CellString(0)));

    static List<RowData> Sorted(params RowSortOrder[] orders)
    {
        var rows = Rows();
        rows.FastSort(Headers, orders.ToList());
        return rows;
    }

    static string Kept(params RowFormula[] filters) => Codes(Rows().FilterAndDistinct(filters.ToList(), Headers, null, 0));

    static RowFormula Simple(int header, string type, string value = null, params string[] values) => new()
    {
        Header = header, HeaderType = Headers[header].DataType, FilterType = type, DataValue = value,
        DataValues = values.Length > 0 ? values.ToList() : null,
    };

    [Fact]
    public void RowsSortByTypeWithBlanksFirstAndTiesInPlace()
    {
        // numbers and dates by value (blank lowest), text ignoring case with ties kept in order
        Assert.Equal("A3,A2,A4,A1", Codes(Sorted(new RowSortOrder { Header = 2, Type = RowSortType.Asc })));
        Assert.Equal("A1,A4,A2,A3", Codes(Sorted(new RowSortOrder { Header = 3, Type = RowSortType.Desc })));
        Assert.Equal("A2,A4,A1,A3", Codes(Sorted(new RowSortOrder { Header = 1, Type = RowSortType.Asc })));
        // a later order breaks the ties of an earlier one; None and unknown columns are skipped
        Assert.Equal("A2,A1,A4,A3", Codes(Sorted(
            new RowSortOrder { Header = 4, Type = RowSortType.Asc },
            new RowSortOrder { Header = 7, Type = RowSortType.Asc },
            new RowSortOrder { Header = 0, Type = RowSortType.None },
            new RowSortOrder { Header = 2, Type = RowSortType.Desc })));
    }

    [Fact]
    public void FiltersKeepTheRowsTheirOperatorMatches()
    {
        // text compares ignore case; any of the picked values will do
        Assert.Equal("A1,A2,A4", Kept(Simple(4, "eq", null, "ok", "CHECK")));
        Assert.Equal("A3", Kept(Simple(1, "cn", "MM")));
        Assert.Equal("A1,A3", Kept(Simple(1, "ncn", "PH")));
        Assert.Equal("A2,A4", Kept(Simple(1, "sw", "AL")));
        Assert.Equal("A2,A3", Kept(Simple(4, "in", "check | overdue")));
        Assert.Equal("A1,A4", Kept(Simple(4, "nin", "check,overdue")));
        Assert.Equal("A3", Kept(Simple(1, "re", "^g.*a$")));
        // numbers and dates compare by value; a blank cell matches no comparison
        Assert.Equal("A2", Kept(Simple(2, "eq", "9.0")));
        Assert.Equal("", Kept(Simple(0, "eq", "9.0")));
        Assert.Equal("A1,A4", Kept(Simple(2, "gt", "9")));
        Assert.Equal("A2,A4", Kept(Simple(3, "lte", "2024-02-01")));
        // every filter must hold
        Assert.Equal("A4", Kept(Simple(4, "eq", "ok"), Simple(2, "lt", "10")));
    }

    [Fact]
    public void FormulaFiltersReadTheRowsCellsByIndexOrHeaderName()
    {
        Assert.Equal("A1,A4", Kept(new RowFormula("{{this[4]}} = 'OK' and {{Count}} > 9", FormulaPlaceholderType.This, Headers)));
        // a default filter passed to a screen names the rows as target
        Assert.Equal("A2,A4", Kept(new RowFormula("STARTSWITH({{target[1]}}, 'A') or {{target[1]}} = 'alpha'", FormulaPlaceholderType.Target)));
    }

    [Fact]
    public void ShownAndAnsweredValuesAndDistinctOverrideFilters()
    {
        var rows = Rows();
        rows.Add(Row("A1", "beta again", "1", "", "OK"));
        var kept = rows.FilterAndDistinct(new List<RowFormula> { Simple(4, "eq", "ok") }, Headers,
            alwaysShowValues: new List<string> { "A3" }, valueColumn: 0, previousAnswersToFilter: new HashSet<string> { "A4" });
        Assert.Equal("A1,A3", Codes(kept));
        Assert.Equal("beta", kept[0].CellString(1));
        Assert.Equal(3, rows.FilterAndDistinct(null, Headers, null, 4).Count);
    }

    [Fact]
    public void RowLinePlaceholdersTakeTheRowsCells()
    {
        var row = Row("A2", "O'Neil's yard", "9", "2024-01-15", "Check");
        Assert.Equal("A2: O'Neil's yard (Check) {{Other}}", FormulaUtils.ReplaceWithRowValues("{{this[0]}}: {{Name}} ({{this[Status]}}) {{Other}}", row, Headers));
        // as formula literals: text quoted (double quotes around an apostrophe), numbers bare, dates as DATE()
        Assert.Equal("\"O'Neil's yard\" = 'A2' and 9 > 1 and DATE('2024-01-15')",
            FormulaUtils.ReplaceWithRowValues("{{this[1]}} = {{this[0]}} and {{Count}} > 1 and {{this[3]}}", row, Headers, FormulaPlaceholderType.This, true));
        Assert.Equal("'A2'", FormulaUtils.ReplaceWithRowValues("{{target[0]}}", row, Headers, FormulaPlaceholderType.Target, true));
        // a row line's text: placeholders and {{( )}} formulas over the row
        Assert.Equal("Check, 10 due", new NRosa.Core.Model.Condition.EvaluationContext(true).EvalText("{{this[4]}}, {{({{this[2]}} + 1)}} due", row, Headers));
    }
}
