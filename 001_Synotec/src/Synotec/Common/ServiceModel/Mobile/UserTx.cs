using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// The user's current details, sent in TaskSearchResponse.UserData.
    /// </summary>
    [DataContract]
    public class UserTx
    {
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string LoginId { get; set; }

        [DataMember]
        public string MetaDataJsv { get; set; }

        [DataMember]
        public LoginAuthMethod AuthMethod { get; set; }

        /// <summary>
        /// A change of more than a day from the device's value logs the user out.
        /// </summary>
        [DataMember]
        public DateTime LastPasswordChange { get; set; }

        [DataMember]
        public string UserExternalId { get; set; }
    }
}
