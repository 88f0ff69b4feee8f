namespace NRosa.Core.Constants
{
    /// <summary>
    /// Data type codes reached by their full name (NRosa.Core.Constants.DataType.X). They are the
    /// same numbers as the DATATYPE_* codes of NRosa.Core.Model.Constants.
    /// </summary>
    public static class DataType
    {
        public const int Text = 1;
        public const int Integer = 2;
        public const int Decimal = 3;
    }
}
