// Stand-in for ServiceStack's WebServiceException (ServiceStack.Client), which no registry here
// serves: what JsonServiceClient throws when the server answers with an error status.

namespace ServiceStack
{
    /// <summary>
    /// An error answer from a service: the HTTP status and the ResponseStatus from the body, if any.
    /// </summary>
    public class WebServiceException : Exception
    {
        private readonly string _statusDescription;

        public WebServiceException(int statusCode, string statusDescription, ResponseStatus responseStatus)
            : base(responseStatus?.Message ?? statusDescription)
        {
            StatusCode = statusCode;
            _statusDescription = statusDescription;
            ResponseStatus = responseStatus;
        }

        public int StatusCode { get; }

        public ResponseStatus ResponseStatus { get; }

        /// <summary>
        /// The service's error code (usually the exception type name on the server), or the HTTP
        /// status text when the body carried none.
        /// </summary>
        public string ErrorCode => ResponseStatus?.ErrorCode ?? _statusDescription;

        public string ErrorMessage => ResponseStatus?.Message;
    }
}
