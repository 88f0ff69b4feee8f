using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// The server knows the user from the AccessKey.
    /// </summary>
    [Route("/mobile/v2/tasksearch", "POST")]
    [DataContract]
    public class TaskSearch : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Id, ETag and Status of every task on the device.
        /// </summary>
        [DataMember]
        public List<EntityTag> TaskTags { get; set; }
    }

    [DataContract]
    public class TaskSearchResponse
    {
        /// <summary>
        /// New and changed tasks only.
        /// </summary>
        [DataMember]
        public List<TaskData> NewTasks { get; set; }

        /// <summary>
        /// All of the user's current tasks. The device deletes any task not listed; null keeps
        /// them all.
        /// </summary>
        [DataMember]
        public List<Guid> TaskIds { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public UserTx UserData { get; set; }

        /// <summary>
        /// The device asks again, with the new LastUpdated, until this is false.
        /// </summary>
        [DataMember]
        public bool HasMoreTasks { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
