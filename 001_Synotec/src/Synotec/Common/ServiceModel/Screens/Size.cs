namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Size of a control. Default is the unset value.
    /// </summary>
    public enum Size
    {
        Default,
        Small,
        Medium,
        Large,
        NavBar,
        Invalid
    }
}
