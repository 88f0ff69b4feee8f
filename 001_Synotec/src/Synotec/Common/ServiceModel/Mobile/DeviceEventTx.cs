/*
 * Carries batches of device events from mobile clients through POST /mobile/v2/events:
 * DeviceEventTx holds an access key and a list of DeviceEventData records, and
 * DeviceEventTxResponse returns only a status.
 */
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Has no [DataContract] or [DataMember] attributes, so a data-contract serializer treats every
    /// public read/write property here as a member, while DeviceEventTx opts in member by member.
    /// </summary>
    public class DeviceEventData
    {
        public int ProviderId { get; set; }
        public DateTime EventDate { get; set; }
        public DeviceEventType EventType { get; set; }
        public DeviceOS OS { get; set; }
        public string OSVersion { get; set; }
        public string Hardware { get; set; }
        public int UserId { get; set; }
        public Guid DeviceId { get; set; }
        public string AppVersion { get; set; }
        public string AppCode { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string UserEmail { get; set; }
        public Guid RelatedId { get; set; }
        public string EventData { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }


    [Route("/mobile/v2/events", "POST")]
    [DataContract]
    public class DeviceEventTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public List<DeviceEventData> Data { get; set; }
    }

    [DataContract]
    public class DeviceEventTxResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
