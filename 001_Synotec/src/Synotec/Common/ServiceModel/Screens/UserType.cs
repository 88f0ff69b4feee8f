namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Plan type of a user; screens may require one.
    /// </summary>
    public enum UserType
    {
        Standard
    }
}
