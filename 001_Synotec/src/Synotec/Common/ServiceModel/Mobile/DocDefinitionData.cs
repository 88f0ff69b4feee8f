/*
 * Describes one document definition sent to mobile clients: identity fields, display settings such
 * as Icon, DisplayOrder and IsHidden, reading flags, a file name, a related form id and an ETag.
 * It has no behaviour and is serialized member by member through [DataMember].
 */
using ServiceStack;
using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    [DataContract]
    public class DocDefinitionData
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public Guid DocKey { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int VersionNo { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string LanguagePref { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public bool LogUserHasRead { get; set; }

        [DataMember]
        public bool DownloadOnDemand { get; set; }

        /// <summary>
        /// Stored as a double, so it can hold fractional values; this class does not fix the unit.
        /// </summary>
        [DataMember]
        public double ReadWithin { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public int DisplayOrder { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public Guid RelatedFormId { get; set; }

        [DataMember]
        public string ETag { get; set; }
    }
}
