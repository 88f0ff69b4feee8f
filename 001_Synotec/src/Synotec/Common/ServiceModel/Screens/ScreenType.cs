namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Kind of a designed screen.
    /// </summary>
    public enum ScreenType
    {
        Form,
        Listing,
        Detail,
        IconBoard,
        Mapping,
        Dynamic
    }
}
