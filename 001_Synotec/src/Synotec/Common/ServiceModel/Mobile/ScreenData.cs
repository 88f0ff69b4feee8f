using Synotec.Common.ServiceModel.Screens;
using System;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// One screen as delivered to the device. LayoutJsv, ConfigJsv and ElementsJsv are written to
    /// the screen's layout.jsv, config.jsv and elements.jsv; for a form LayoutJsv holds the XForms
    /// XHTML, ConfigJsv a FormConfig and ElementsJsv a list of FormElement.
    /// </summary>
    [DataContract]
    public class ScreenData
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// Shared by all versions of the same screen; Id differs per version.
        /// </summary>
        [DataMember]
        public Guid ScreenKey { get; set; }

        [DataMember]
        public ScreenType ScreenType { get; set; }

        [DataMember]
        public ScreenStatus Status { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public string ETag { get; set; }

        [DataMember]
        public int VersionNo { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public int DisplayOrder { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }

        [DataMember]
        public string ScreenTitleTestTag { get; set; }

        /// <summary>
        /// JSV list of data source ids.
        /// </summary>
        [DataMember]
        public string DataSourceJsv { get; set; }

        /// <summary>
        /// JSV list of media file names, fetched afterwards as ScreenFile transfers.
        /// </summary>
        [DataMember]
        public string MediaFileJsv { get; set; }

        /// <summary>
        /// JSV of a ScreenConfig.
        /// </summary>
        [DataMember]
        public string BaseConfigJsv { get; set; }

        /// <summary>
        /// File name of the print template, fetched as a ScreenFile transfer.
        /// </summary>
        [DataMember]
        public string AppTemplateName { get; set; }

        [DataMember]
        public string LayoutJsv { get; set; }

        [DataMember]
        public string ConfigJsv { get; set; }

        [DataMember]
        public string ElementsJsv { get; set; }
    }
}
