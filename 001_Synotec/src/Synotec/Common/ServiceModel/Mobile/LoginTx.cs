using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// The request of PUT login, and also the user part of its response. The request fills the
    /// credentials and device fields; the response fills UserId, the names, LastPasswordChange,
    /// MetaDataJsv, ConfigJsv, IsDemo, AuthMethod and UserExternalId.
    /// </summary>
    [Route("/mobile/v2/login", "PUT")]
    [DataContract]
    public class LoginTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        /// <summary>
        /// Set only for support logins, which act as this user.
        /// </summary>
        [DataMember]
        public int UserId { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string LoginId { get; set; }

        /// <summary>
        /// Null when only the password is being changed; for an OIDC login it is the "sub" claim.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string NewPassword { get; set; }

        [DataMember]
        public Guid DeviceId { get; set; }

        [DataMember]
        public DeviceOS OS { get; set; }

        [DataMember]
        public string OSVersion { get; set; }

        [DataMember]
        public string Hardware { get; set; }

        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string AppVersion { get; set; }

        /// <summary>
        /// 0 lets the server pick; a user in more than one provider then gets the list in
        /// LoginTxResponse.Providers.
        /// </summary>
        [DataMember]
        public int SelectedProviderId { get; set; }

        [DataMember]
        public bool IsDemo { get; set; }

        /// <summary>
        /// OidcConfig.Session from GET loginmethod, for a login through an identity provider.
        /// </summary>
        [DataMember]
        public string OidcSession { get; set; }

        [DataMember]
        public string TotpCode { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public DateTime LastPasswordChange { get; set; }

        [DataMember]
        public string MetaDataJsv { get; set; }

        /// <summary>
        /// JSV of an AppUserConfig.
        /// </summary>
        [DataMember]
        public string ConfigJsv { get; set; }

        [DataMember]
        public LoginAuthMethod AuthMethod { get; set; }

        [DataMember]
        public string UserExternalId { get; set; }
    }

    /// <summary>
    /// No User and no Providers means the login failed. More than one provider means the user
    /// must pick one and log in again with SelectedProviderId.
    /// </summary>
    [DataContract]
    public class LoginTxResponse
    {
        [DataMember]
        public LoginTx User { get; set; }

        [DataMember]
        public ProviderData Provider { get; set; }

        [DataMember]
        public List<ProviderData> Providers { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
