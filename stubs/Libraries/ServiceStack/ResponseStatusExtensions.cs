// Stand-in for ServiceStack's IsSuccess() extension on ResponseStatus (ServiceStack.Client),
// which no registry here serves.

namespace ServiceStack
{
    /// <summary>
    /// Reading a response's status.
    /// </summary>
    public static class ResponseStatusExtensions
    {
        /// <summary>
        /// True unless the status carries an error code; a response without a status succeeded.
        /// </summary>
        public static bool IsSuccess(this ResponseStatus status)
        {
            return status?.ErrorCode == null;
        }
    }
}
