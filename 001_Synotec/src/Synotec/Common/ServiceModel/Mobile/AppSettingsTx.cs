using ServiceStack;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Sent from the login screen, before any user is known.
    /// </summary>
    [Route("/mobile/v2/appsettings", "PUT")]
    [DataContract]
    public class AppSettingsTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        /// <summary>
        /// The ETag of the translations the device holds; empty asks for all of them.
        /// </summary>
        [DataMember]
        public string TranslationsTag { get; set; }
    }

    [DataContract]
    public class AppSettingsTxResponse
    {
        [DataMember]
        public bool DemoEnabled { get; set; }

        [DataMember]
        public bool ForgotPasswordEnabled { get; set; }

        [DataMember]
        public string TranslationETag { get; set; }

        /// <summary>
        /// JSV of the translations; null when the device's TranslationsTag is current.
        /// </summary>
        [DataMember]
        public string NewTranslationJsv { get; set; }

        [DataMember]
        public string MapTileProvider { get; set; }

        [DataMember]
        public string MapTileUrl { get; set; }

        [DataMember]
        public string MapTileAttribution { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
