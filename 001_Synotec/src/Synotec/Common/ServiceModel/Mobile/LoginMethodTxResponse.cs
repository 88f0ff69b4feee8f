using ServiceStack;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Answer of GET loginmethod, whose parameters travel in the query string only.
    /// </summary>
    [DataContract]
    public class LoginMethodTxResponse
    {
        [DataMember]
        public LoginAuthMethod Method { get; set; }

        /// <summary>
        /// The identity provider settings, for Oidc, WebForm and TypeSelect.
        /// </summary>
        [DataMember]
        public OidcConfig OidcConfig { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
