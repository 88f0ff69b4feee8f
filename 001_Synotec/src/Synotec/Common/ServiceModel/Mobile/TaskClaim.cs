/*
 * Request and response DTOs of PUT /mobile/v2/taskclaim, which claims the task given by TaskId for
 * the user whose id is inside AccessKey; Success in the response says whether the claim held.
 */
using ServiceStack;
using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    [Route("/mobile/v2/taskclaim", "PUT")]
    [DataContract]
    public class TaskClaim : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public Guid TaskId { get; set; }
    }

    [DataContract]
    public class TaskClaimResponse
    {
        /// <summary>
        /// False when another user has claimed the task already.
        /// </summary>
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
