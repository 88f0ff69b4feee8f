using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Without ReassignTo the server only lists the users the task can go to; with it the task is
    /// handed over to that user.
    /// </summary>
    [Route("/mobile/v2/taskreassign", "PUT")]
    [DataContract]
    public class TaskReassign : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public Guid TaskId { get; set; }

        [DataMember]
        public Guid? ReassignTo { get; set; }

        [DataMember]
        public string UserNotes { get; set; }
    }

    [DataContract]
    public class TaskReassignResponse
    {
        /// <summary>
        /// Key is the user's id as a Guid string, Val the name shown.
        /// </summary>
        [DataMember]
        public List<KeyValue> AvailableUsers { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
