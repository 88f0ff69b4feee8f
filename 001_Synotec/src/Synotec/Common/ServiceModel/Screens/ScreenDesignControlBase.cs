/*
 * Abstract base for screen controls. It holds a translated title, four title-bar button slots (two
 * left, two right) and a logo flag. It also keeps deprecated per-button fields, indexed 0 and 1,
 * that split a button into separate text, style, color and interaction values. All of these are
 * data-contract members, so both the ScreenDesignButton slots and the older split fields are
 * serialized.
 */
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public abstract class ScreenDesignControlBase
    {
        [DataMember(Name = "title")]
        public ScreenDesignTranslationText Title {get; set;}

        /// <summary>
        /// The Btn0 slots are filled first by DetailDesign.GetDefaultTitleBar. Left 0 gets the back
        /// button and left 1 the sync button.
        /// </summary>
        [DataMember(Name = "titleLeftBtn0")]
        public ScreenDesignButton TitleLeftBtn0 {get; set;}

        [DataMember(Name = "titleLeftBtn1")]
        public ScreenDesignButton TitleLeftBtn1 {get; set;}

        [DataMember(Name = "titleRightBtn0")]
        public ScreenDesignButton TitleRightBtn0 {get; set;}

        [DataMember(Name = "titleRightBtn1")]
        public ScreenDesignButton TitleRightBtn1 {get; set;}

        [DataMember(Name = "showLogo")]
        public bool ShowLogo {get; set;}

        // Deprecated
        [DataMember(Name = "titleBtnText0")]
        public ScreenDesignTranslationText DeprecatedTitleBtnText0 {get; set;}

        /// <summary>
        /// Belongs to the deprecated group above, as do the other titleBtn* and titleInteraction*
        /// members below.
        /// </summary>
        [DataMember(Name = "titleBtnStyle0")]
        public ScreenDesignFontStyle DeprecatedTitleBtnStyle0 {get; set;}

        [DataMember(Name = "titleBtnColor0")]
        public string DeprecatedTitleBtnColor0 {get; set;}

        [DataMember(Name = "titleInteraction0")]
        public ScreenDesignInteraction DeprecatedTitleInteraction0 {get; set;}

        [DataMember(Name = "titleBtnText1")]
        public ScreenDesignTranslationText DeprecatedTitleBtnText1 {get; set;}

        [DataMember(Name = "titleBtnStyle1")]
        public ScreenDesignFontStyle DeprecatedTitleBtnStyle1 {get; set;}

        [DataMember(Name = "titleBtnColor1")]
        public string DeprecatedTitleBtnColor1 {get; set;}

        [DataMember(Name = "titleInteraction1")]
        public ScreenDesignInteraction DeprecatedTitleInteraction1 {get; set;}
    }
}
