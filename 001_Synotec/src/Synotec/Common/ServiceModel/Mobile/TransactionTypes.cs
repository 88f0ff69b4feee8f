namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Transaction kinds as numbers. UploadFile is passed as the transfer priority of entry file uploads,
    /// the 2 the transfer worker uses for them too.
    /// </summary>
    public static class TransactionTypes
    {
        public const int UploadFile = 2;
    }
}
