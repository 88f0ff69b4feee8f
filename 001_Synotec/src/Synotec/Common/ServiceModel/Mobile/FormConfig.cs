using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Settings of one form screen, delivered as JSV in ScreenData.ConfigJsv and read back from the
    /// screen's config.jsv.
    /// </summary>
    [DataContract]
    public class FormConfig
    {
        /// <summary>
        /// Entries are kept on the device only and never sent to the server.
        /// </summary>
        [DataMember]
        public bool NoUpload { get; set; }

        [DataMember]
        public bool HideSplash { get; set; }

        [DataMember]
        public bool LogUserLocation { get; set; }

        [DataMember]
        public bool IgnoreInProgressEntries { get; set; }

        [DataMember]
        public bool CanKeepHistory { get; set; }

        /// <summary>
        /// Days a history entry is kept.
        /// </summary>
        [DataMember]
        public int HistoryDays { get; set; }

        /// <summary>
        /// Data name of the answer used as the title of history entries.
        /// </summary>
        [DataMember]
        public string HistoryDataName { get; set; }
    }
}
