using ServiceStack;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Sent as a POST, unlike the claim and reset calls, and carries the whole TaskData in Task.
    /// </summary>
    [Route("/mobile/v2/taskupdate", "POST")]
    [DataContract]
    public class TaskUpdate : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public TaskData Task { get; set; }
    }

    [DataContract]
    public class TaskUpdateResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
