/*
 * Request and response DTOs of PUT /mobile/v2/loginreset: the request carries the AccessKey with
 * the user's Email and LoginId, and the response reports Success with a Message for failure.
 */
using ServiceStack;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    [Route("/mobile/v2/loginreset", "PUT")]
    [DataContract]
    public class LoginResetTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string LoginId { get; set; }
    }

    [DataContract]
    public class LoginResetTxResponse
    {
        [DataMember]
        public bool Success { get; set; }

        /// <summary>
        /// Shown to the user when Success is false.
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// ServiceStack fills this with the error code and message when the call fails on the
        /// server.
        /// </summary>
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
