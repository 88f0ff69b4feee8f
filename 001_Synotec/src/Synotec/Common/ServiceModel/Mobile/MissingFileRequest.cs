using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Files of a form entry that the server did not receive and asks the device to send again.
    /// </summary>
    [DataContract]
    public class MissingFileRequest
    {
        [DataMember]
        public Guid EntryId { get; set; }

        [DataMember]
        public List<string> FileNames { get; set; }
    }
}
