using Synotec.Common.ServiceModel.Screens;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// The provider's app settings, sent in UserContentTxResponse.AppConfig and kept on the device
    /// as JSV in Provider.AppConfigJsv. Only [DataMember] properties are written to that JSV.
    /// </summary>
    [DataContract]
    public class AppConfigData
    {
        [DataMember]
        public bool WaitForAppSync { get; set; }

        [DataMember]
        public bool SyncOnAppLink { get; set; }

        [DataMember]
        public string TitleColor1 { get; set; }

        [DataMember]
        public string TitleColor2 { get; set; }

        [DataMember]
        public string TitleColor3 { get; set; }

        /// <summary>
        /// Page background gradient, top to bottom.
        /// </summary>
        [DataMember]
        public string BgColor1 { get; set; }

        [DataMember]
        public string BgColor2 { get; set; }

        [DataMember]
        public string IconColor { get; set; }

        [DataMember]
        public IconSet IconSet { get; set; }

        [DataMember]
        public ScreenDesignFontStyle NavStyle { get; set; }

        [DataMember]
        public bool SaveUser { get; set; }

        [DataMember]
        public bool DisablePassChange { get; set; }

        [DataMember]
        public bool DisableRememberAnswers { get; set; }

        [DataMember]
        public bool ShowDraftBadges { get; set; }

        [DataMember]
        public bool HideTaskStatus { get; set; }

        [DataMember]
        public InfoAlertConfig InfoAlertConfig { get; set; }

        [DataMember]
        public bool LogUserLocation { get; set; }

        /// <summary>
        /// .NET format strings, e.g. "dd-MM-yyyy" and "HH:mm". Empty or null means the app uses
        /// its own default formats.
        /// </summary>
        [DataMember]
        public string DateFormat { get; set; }

        [DataMember]
        public string TimeFormat { get; set; }

        /// <summary>
        /// Provider icons, matched by Name; Path is relative to the site root.
        /// </summary>
        [DataMember]
        public List<EntityTag> CustomIcons { get; set; }

        [DataMember]
        public string BtnPrimaryTextColor { get; set; }

        [DataMember]
        public string BtnSecondaryTextColor { get; set; }

        [DataMember]
        public string BtnTertiaryTextColor { get; set; }

        /// <summary>
        /// Icon name per field kind ("Barcode", "Media", "NFC", ...).
        /// </summary>
        [DataMember]
        public Dictionary<string, string> BtnPrimaryFieldIconMapping { get; set; }

        [DataMember]
        public Dictionary<string, string> BtnSecondaryFieldIconMapping { get; set; }

        [DataMember]
        public Dictionary<string, string> BtnTertiaryFieldIconMapping { get; set; }

        /// <summary>
        /// DateFormat and TimeFormat joined by a space, e.g. "dd-MM-yyyy HH:mm". Either part is
        /// left out when empty, so with no DateFormat and no TimeFormat the result is empty.
        /// </summary>
        public string GetDateTimeFormat()
        {
            return string.Join(" ", new[] { DateFormat, TimeFormat }.Where(f => !string.IsNullOrEmpty(f)));
        }
    }
}
