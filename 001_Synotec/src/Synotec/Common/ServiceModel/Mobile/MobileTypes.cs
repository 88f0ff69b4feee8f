/*
 * Data-transfer types for the mobile API, used by ServiceStack. A form entry is posted as
 * FormEntryTx to /mobile/v2/formentry, carrying an access key and a FormEntryData payload, and the
 * reply is FormEntryTxResponse. A route lookup is a GET of MapRoutingTx, answered with
 * MapRoutingResponse. ProviderData and PasswordPolicyData are plain property bags that hold
 * provider settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ServiceStack;
using Synotec.Common.Utils;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// With [DataContract], serializers that honor it include only members marked [DataMember], so
    /// a new property added here is not sent unless it also gets that attribute.
    /// </summary>
    [DataContract]
    public class FormEntryData
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public int ProviderId { get; set; }
        [DataMember]
        public Guid FormId { get; set; }
        [DataMember]
        public Guid ScreenKey { get; set; }
        [DataMember]
        public Guid DeviceId { get; set; }
        [DataMember]
        public int UserId { get; set; }
        [DataMember]
        public double Latitude { get; set; }
        [DataMember]
        public double Longitude { get; set; }
        [DataMember]
        public DateTime StartTime { get; set; }
        [DataMember]
        public DateTime CompleteTime { get; set; }
        [DataMember]
        public string XmlData { get; set; }
        [DataMember]
        public List<string> FileNames { get; set; }
        [DataMember]
        public string EmailTo { get; set; }
        [DataMember]
        public string StepsJsv { get; set; }
        [DataMember]
        public FormStepResult StepResult { get; set; }
        /// <summary>
        /// Nullable, so an entry can be posted without any task id.
        /// </summary>
        [DataMember]
        public Guid? TaskId { get; set; }
    }

    /// <summary>
    /// The Route attribute binds POST /mobile/v2/formentry to this request type, and the entry
    /// itself travels in Data next to AccessKey.
    /// </summary>
    [DataContract]
    [Route("/mobile/v2/formentry", "POST")]
    public class FormEntryTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }
        [DataMember]
        public FormEntryData Data { get; set; }
    }

    /// <summary>
    /// Holds only ResponseStatus, which ServiceStack fills with error details when handling the
    /// request fails.
    /// </summary>
    [DataContract]
    public class FormEntryTxResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }


    /// <summary>
    /// There is no [DataContract] here, so every public property is bound, and on a GET the values
    /// come from the query string.
    /// </summary>
    [Route("/mobile/v2/maprouting", "GET")]
    public class MapRoutingTx : IMobileDto
    {
        public string AccessKey { get; set; }
        public MapRouteType RouteType { get; set; }

        public string SourceGeoString { get; set; }
        public string DestinationGeoString { get; set; }
    }

    public class MapRoutingResponse
    {
        public bool HasRoute { get; set; }
        public int Time { get; set; }
        public int Distance { get; set; }
        public List<GeoPoint> RouteWayPoints { get; set; }
    }

    /// <summary>
    /// This class is not marked [DataContract], so all of its public properties are serialized, the
    /// obsolete ones included.
    /// </summary>
    public class ProviderData
    {
        public int Id { get; set; }
        public int VendorId { get; set; }
        public int MasterId { get; set; }
        public int BillingId { get; set; }
        public string Name { get; set; }
        public string PrimaryUrl { get; set; }
        public string SecondaryUrl { get; set; }
        public string TertiaryUrl { get; set; }
        public string PublicKey { get; set; }
        public bool HasLogo { get; set; }
        public bool HasLetterhead { get; set; }
        public string ETag { get; set; }
        public string MetaDataJsv { get; set; }
        public bool IsTwoFAEnabled { get; set; }
        public bool TwoFAVerifyOnEachLogin { get; set; }
        public string GlobalAppMapsUrl { get; set; }
        public MeasurementType MeasurementType { get; set; }
        public long? AppSessionExpiryTicks { get; set; }
        public PasswordPolicyData PasswordPolicy { get; set; }

        [Obsolete("Marked deprecated on 2022-06-03 - Should get removed end of 2022.")]
        public string AddOnsJsv { get; set; }

		[Obsolete("Deprecated since 2016. Don't use this property anymore in app, use ProviderData directly.")]
        public AppConfigData Config { get; set; }
    }

    public class PasswordPolicyData
    {
        /// <summary>
        /// The type is nullable, so a policy can carry character limits without a type.
        /// </summary>
        public PasswordPolicyType? Type { get; set; }
        public int MinChars { get; set; }
        public int MaxChars { get; set; }
    }
}
