namespace Synotec.Common
{
    /// <summary>
    /// Processing state of a queued transfer.
    /// </summary>
    public enum TransferStatus
    {
        Pending,
        InProgress,
        Complete,
        Error
    }
}
