using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common
{
    /// <summary>
    /// Answer of GET notifications, whose parameters travel in the query string only.
    /// </summary>
    [DataContract]
    public class NotificationTxResponse
    {
        /// <summary>
        /// Notices since the lastchecked time the device sent.
        /// </summary>
        [DataMember]
        public List<PushMessageDto> Notifications { get; set; }

        /// <summary>
        /// Sent back as lastchecked on the next poll.
        /// </summary>
        [DataMember]
        public DateTime LastChecked { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
