using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// One step of a task, identified within it by SeqNo. Form, FormEntry and Doc come only with
    /// downloads; uploads send SeqNo, OutcomeId and CompleteTime.
    /// </summary>
    [DataContract]
    public class TaskActivityData
    {
        [DataMember]
        public int SeqNo { get; set; }

        [DataMember]
        public TaskActivityType ActivityType { get; set; }

        [DataMember]
        public string Details { get; set; }

        /// <summary>
        /// The form or document the activity refers to.
        /// </summary>
        [DataMember]
        public Guid RelatedId { get; set; }

        /// <summary>
        /// The form entry that completes the activity.
        /// </summary>
        [DataMember]
        public Guid OutcomeId { get; set; }

        [DataMember]
        public string ETag { get; set; }

        [DataMember]
        public bool IsComplete { get; set; }

        [DataMember]
        public bool IsOptional { get; set; }

        [DataMember]
        public DateTime CompleteTime { get; set; }

        [DataMember]
        public ScreenData Form { get; set; }

        /// <summary>
        /// A pre-filled entry for the form, when the server has one.
        /// </summary>
        [DataMember]
        public FormEntryData FormEntry { get; set; }

        [DataMember]
        public DocDefinitionData Doc { get; set; }
    }
}
