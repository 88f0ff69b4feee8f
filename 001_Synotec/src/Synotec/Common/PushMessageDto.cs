using System;
using System.Runtime.Serialization;

namespace Synotec.Common
{
    /// <summary>
    /// A notice for the user, polled from GET notifications and kept for a day in
    /// AppUser.NoticeLog so that the same notice is not shown twice.
    /// </summary>
    [DataContract]
    public class PushMessageDto
    {
        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Body { get; set; }

        /// <summary>
        /// Set on the device, in UTC, when the notice is first shown.
        /// </summary>
        [DataMember]
        public DateTime Received { get; set; }

        /// <summary>
        /// Notices with the same title and body count as the same notice.
        /// </summary>
        public string GetKey()
        {
            return $"{Title}\n{Body}";
        }
    }
}
