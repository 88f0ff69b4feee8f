using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Single sign-on settings the server returns for a login: the identity provider to use, the
    /// session to send back with the login, and the claims the signed-in user must carry.
    /// </summary>
    [DataContract]
    public class OidcConfig
    {
        [DataMember]
        public AuthType AuthType { get; set; }

        [DataMember]
        public string Authority { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public string ClientSecret { get; set; }

        /// <summary>
        /// Ping identity parameters sent with the authorise request.
        /// </summary>
        [DataMember]
        public string IdpId { get; set; }

        [DataMember]
        public string SaasId { get; set; }

        [DataMember]
        public string ConnectionId { get; set; }

        [DataMember]
        public string Session { get; set; }

        [DataMember]
        public string LogOffUrl { get; set; }

        /// <summary>
        /// Claims (Key = claim type, Val = required value) that must match exactly.
        /// </summary>
        [DataMember]
        public List<KeyValue> AdditionalClaims { get; set; }

        [DataMember]
        public bool IncludeSubjectIdentifierClaim { get; set; }
    }
}
