namespace Synotec.Common
{
    /// <summary>
    /// One sort key for data-source rows: the column index and the direction. Type None leaves the
    /// rows in their current order.
    /// </summary>
    public class RowSortOrder
    {
        public int Header { get; set; }

        public RowSortType Type { get; set; }
    }
}
