using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// A file attached to a task, fetched as a TaskFile transfer unless OnDemand.
    /// </summary>
    [DataContract]
    public class TaskFileData
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        [DataMember]
        public long FileSize { get; set; }

        [DataMember]
        public string Desc { get; set; }

        /// <summary>
        /// Downloaded only when the user opens it.
        /// </summary>
        [DataMember]
        public bool OnDemand { get; set; }
    }
}
