using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Identifies the device's copy of an item (screen, doc, task, data source, custom icon) by
    /// its ETag, so the server sends only what changed. Status goes with tasks; Name and Path with
    /// custom icons.
    /// </summary>
    [DataContract]
    public class EntityTag
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string ETag { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Path { get; set; }
    }
}
