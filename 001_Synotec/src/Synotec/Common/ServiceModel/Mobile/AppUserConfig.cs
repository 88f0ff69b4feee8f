using Synotec.Common.ServiceModel.Screens;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Per-user settings, delivered as JSV in LoginTx.ConfigJsv and UserContentTxResponse.ConfigJsv.
    /// </summary>
    [DataContract]
    public class AppUserConfig
    {
        /// <summary>
        /// Null when the provider sets no user type; screens that require one are then not
        /// restricted.
        /// </summary>
        [DataMember]
        public UserType? UserType { get; set; }
    }
}
