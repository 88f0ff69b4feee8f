namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Marks a request DTO of the mobile API. Each one carries its own AccessKey, made by
    /// ServiceAccess.MakeAccessKey.
    /// </summary>
    public interface IMobileDto
    {
    }
}
