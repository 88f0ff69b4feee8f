namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// External connector a data source is loaded through; None when it has none.
    /// </summary>
    public enum DataSourceConnectorType
    {
        None,
        HostedGet
    }
}
