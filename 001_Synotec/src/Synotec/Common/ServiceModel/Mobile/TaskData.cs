using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// A task as downloaded in TaskSearchResponse and uploaded in TaskUpdate. The upload fills only
    /// Id, ProviderId, AppUserId, the times, the actual completion position, Status,
    /// StatusReason, DisableNotes, UserNotes and Activities.
    /// </summary>
    [DataContract]
    public class TaskData
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public Guid AppUserId { get; set; }

        [DataMember]
        public string AdditionalInfo { get; set; }

        [DataMember]
        public string UserNotes { get; set; }

        [DataMember]
        public double CompleteAtLat { get; set; }

        [DataMember]
        public double CompleteAtLon { get; set; }

        [DataMember]
        public string CompleteAtText { get; set; }

        [DataMember]
        public DateTime StartBy { get; set; }

        [DataMember]
        public DateTime CompleteBy { get; set; }

        /// <summary>
        /// Distance in metres from the CompleteAt position within which the task is performed.
        /// </summary>
        [DataMember]
        public int PerformWithin { get; set; }

        [DataMember]
        public TaskStatus Status { get; set; }

        [DataMember]
        public string StatusReason { get; set; }

        [DataMember]
        public bool UserCanReject { get; set; }

        /// <summary>
        /// Null counts as false, as do UserCanReassign and AutoComplete.
        /// </summary>
        [DataMember]
        public bool? UserMustClaim { get; set; }

        [DataMember]
        public bool? UserCanReassign { get; set; }

        [DataMember]
        public bool DisableNotes { get; set; }

        [DataMember]
        public bool? AutoComplete { get; set; }

        [DataMember]
        public string ETag { get; set; }

        [DataMember]
        public List<TaskFileData> Files { get; set; }

        [DataMember]
        public List<TaskActivityData> Activities { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime CompleteTime { get; set; }

        [DataMember]
        public double ActualCompleteLat { get; set; }

        [DataMember]
        public double ActualCompleteLon { get; set; }
    }
}
