using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Asks for what changed in the user's screens, documents, provider and settings. The server
    /// knows the user from the AccessKey.
    /// </summary>
    [Route("/mobile/v2/usercontent", "POST")]
    [DataContract]
    public class UserContentTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// ETag of the provider the device holds.
        /// </summary>
        [DataMember]
        public string ProviderTag { get; set; }

        [DataMember]
        public string TranslationsTag { get; set; }

        /// <summary>
        /// Id and ETag of every screen on the device.
        /// </summary>
        [DataMember]
        public List<EntityTag> ScreenTags { get; set; }

        /// <summary>
        /// Id and ETag of every document on the device.
        /// </summary>
        [DataMember]
        public List<EntityTag> DocTags { get; set; }

        [DataMember]
        public string PnsId { get; set; }

        /// <summary>
        /// Null for support logins.
        /// </summary>
        [DataMember]
        public string AppVersion { get; set; }

        /// <summary>
        /// Null on a device; set only when the app runs as a web form.
        /// </summary>
        [DataMember]
        public object WebForm { get; set; }

        /// <summary>
        /// Sent only when the provider logs user locations.
        /// </summary>
        [DataMember]
        public GeoPosition Location { get; set; }
    }

    [DataContract]
    public class UserContentTxResponse
    {
        /// <summary>
        /// All of the user's screens. The device deletes any screen not listed, so null deletes
        /// them all.
        /// </summary>
        [DataMember]
        public List<Guid> ScreenIds { get; set; }

        /// <summary>
        /// New and changed screens only.
        /// </summary>
        [DataMember]
        public List<ScreenData> NewScreens { get; set; }

        /// <summary>
        /// All of the user's documents; those not listed are deleted.
        /// </summary>
        [DataMember]
        public List<Guid> DocIds { get; set; }

        [DataMember]
        public List<DocDefinitionData> NewDocs { get; set; }

        /// <summary>
        /// Null when the provider's app settings have not changed.
        /// </summary>
        [DataMember]
        public AppConfigData AppConfig { get; set; }

        /// <summary>
        /// Null when the provider has not changed.
        /// </summary>
        [DataMember]
        public ProviderData ProviderUpdate { get; set; }

        /// <summary>
        /// Null when the device's TranslationsTag is current.
        /// </summary>
        [DataMember]
        public string NewTranslationJsv { get; set; }

        [DataMember]
        public string TranslationETag { get; set; }

        [DataMember]
        public string MetaDataJsv { get; set; }

        [DataMember]
        public string UserGroupsJsv { get; set; }

        /// <summary>
        /// JSV of an AppUserConfig; empty keeps the device's value.
        /// </summary>
        [DataMember]
        public string ConfigJsv { get; set; }

        [DataMember]
        public Guid StartScreenKey { get; set; }

        [DataMember]
        public int LogLevel { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Null leaves the device's features as they are.
        /// </summary>
        [DataMember]
        public MobileFeatureFlag? AppFeatureFlags { get; set; }

        [DataMember]
        public string UserNotice { get; set; }

        [DataMember]
        public string UserNoticeUrl { get; set; }

        [DataMember]
        public List<MissingFileRequest> MissingFileRequests { get; set; }

        /// <summary>
        /// A support request for the device's state; a new value is answered once.
        /// </summary>
        [DataMember]
        public string DumpRequest { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
