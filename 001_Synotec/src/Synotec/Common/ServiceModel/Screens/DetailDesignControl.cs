/*
 * Describes one control on a detail screen as a data contract, with its kind, data source, label,
 * styling, format, right-hand button and visibility string. The title and title-bar button fields
 * come from ScreenDesignControlBase. Members marked deprecated still carry DataMember names, so
 * the serializer keeps reading and writing them alongside the current fields. Most string and
 * object members are declared non-null but start as null!, so a control built in code without
 * setting them holds nulls.
 */
using System;
using System.Runtime.Serialization;
using Synotec.Common.ServiceModel;
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class DetailDesignControl : ScreenDesignControlBase
    {
        /// <summary>
        /// DetailDesign.GetTitleBar selects controls by this value, matching titleBar.
        /// </summary>
        [DataMember(Name = "type")]
        public DetailDesignControlType Type {get; set;}

        // @Deprecated
        [DataMember(Name = "useGroupedStyle")]
        public bool DeprecatedUseGroupedStyle {get; set;}

        /// <summary>
        /// Kept as a plain string; nothing shown here interprets it.
        /// </summary>
        [DataMember(Name = "dataSource")]
        public string DataSource {get; set;} = null!;

        /// <summary>
        /// Like other ScreenDesignTranslationText values, it maps language codes to text and is
        /// read through GetDefaultText or GetTranslationText.
        /// </summary>
        [DataMember(Name = "label")]
        public ScreenDesignTranslationText Label {get; set;} = null!;

        /// <summary>
        /// ScreenDesignFontStyle.IsDefault treats a style with an empty Color as default, whatever
        /// its size and decor.
        /// </summary>
        [DataMember(Name = "labelStyle")]
        public ScreenDesignFontStyle LabelStyle {get; set;} = null!;

        [DataMember(Name = "displayIcon")]
        public string DisplayIcon {get; set;} = null!;

        [DataMember(Name = "bgColor")]
        public string BgColor {get; set;}  = null!;

        // @Deprecated
        [DataMember(Name = "headerBackground")]
        public string? DeprecatedHeaderBackground {get; set;}

        /// <summary>
        /// Stored as an unparsed string.
        /// </summary>
        [DataMember(Name = "format")]
        public string Format {get; set;} = null!;

        // @Deprecated
        [DataMember(Name = "detailText")]
        public ScreenDesignTranslationText? DeprecatedDetailText {get; set;}

        // @Deprecated
        [DataMember(Name = "dsColumnBind")]
        public int? DeprecatedDSColumnBind {get; set;}

        // @Deprecated
        [DataMember(Name = "interaction")]
        public ScreenDesignInteraction? DeprecatedInteraction {get; set;}

        // Right button
        [DataMember(Name = "rightBtn0")]
        public ScreenDesignButton RightBtn0 {get; set;} = null!;

        // @Deprecated
        [DataMember(Name = "editForm")]
        public string DeprecatedEditForm {get; set;} = null!;

        /// <summary>
        /// Held as a raw string; an empty value is what DefaultTitleBarButton uses for its own
        /// visibility.
        /// </summary>
        [DataMember(Name = "visibility")]
        public string Visibility {get; set;} = null!;
    }
}
