// Stand-in for ServiceStack's ResponseStatus (ServiceStack.Interfaces), which no registry here
// serves: the error part of a service response, with the members the app reads.

namespace ServiceStack
{
    /// <summary>
    /// Error details a service puts in its response; an ErrorCode means the call failed.
    /// </summary>
    public class ResponseStatus
    {
        public string ErrorCode { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Extra details by name, such as the password policy rule that was broken.
        /// </summary>
        public Dictionary<string, string> Meta { get; set; }
    }
}
