/*
 * Models a listing screen design as a list of typed controls, from which GetTitleBar, GetFilterBar
 * and GetRowLine each pick one control by its type. ListingDesignControl combines the settings for
 * all those control types: data source, search and filter options, grouping and ordering, and
 * bindings and styles for the row's title, subtitle, thumbnail and background. Most options are
 * nullable, so an absent value can be told apart from false or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class ListingDesign : ScreenDesignBase
    {
        [DataMember(Name = "controls")]
        public List<ListingDesignControl> Controls { get; set; }

        /// <summary>
        /// Each getter returns the first control of its type, or null if there is none. A second
        /// control of the same type is never returned, and a null Controls list throws
        /// ArgumentNullException.
        /// </summary>
        public ListingDesignControl GetTitleBar()
        {
            return this.Controls.FirstOrDefault(c => c.Type == ListingDesignControlType.titleBar);
        }

        public ListingDesignControl GetFilterBar()
        {
            return this.Controls.FirstOrDefault(c => c.Type == ListingDesignControlType.filterBar);
        }

        public ListingDesignControl GetRowLine()
        {
            return this.Controls.FirstOrDefault(c => c.Type == ListingDesignControlType.rowLine);
        }
    }

    [DataContract]
    public class ListingDesignControl : ScreenDesignControlBase
    {
        [DataMember(Name = "type")]
        public ListingDesignControlType Type { get; set; }

        [DataMember(Name = "dataSource")]
        public string DataSource { get; set; }

        /// <summary>
        /// The nullable bools here have three states: null means the design did not set the option,
        /// which a consumer can handle apart from an explicit false.
        /// </summary>
        [DataMember(Name = "dsDisableCondStyles")]
        public bool? DSDisableCondStyles { get; set; }

        [DataMember(Name = "showSearch")]
        public bool? ShowSearch { get; set; }

        [DataMember(Name = "searchRegex")]
        public string SearchRegex { get; set; }

        [DataMember(Name = "allowFilter")]
        public bool? AllowFilter { get; set; }

        [DataMember(Name = "overrideDefaultFilter")]
        public bool? OverrideDefaultFilter { get; set; }

        [DataMember(Name = "defaultFilter")]
        public string DefaultFilter { get; set; }

        /// <summary>
        /// Grouping and ordering use RowSortOrder objects rather than the int? bindings below, and
        /// they stay null when the payload omits them.
        /// </summary>
        [DataMember(Name = "dsGroupBind")]
        public RowSortOrder DSGroupBind { get; set; }

        [DataMember(Name = "dsGroupStyle")]
        public ScreenDesignFontStyle DSGroupStyle { get; set; }

        [DataMember(Name = "dsGroupBg")]
        public string DSGroupBg { get; set; }

        [DataMember(Name = "groupCondTarget")]
        public ScreenDesignStyleTarget GroupConditionalTarget { get; set; }

        [DataMember(Name = "dsOrderBind")]
        public RowSortOrder DSOrderBind { get; set; }

        [DataMember(Name = "sortPriority")]
        public string SortPriority { get; set; }

        /// <summary>
        /// Each property ending in Bind is a nullable int, so an unset binding is null and stays
        /// distinct from a binding to 0.
        /// </summary>
        [DataMember(Name = "dsTitleBind")]
        public int? DSTitleBind { get; set; }

        [DataMember(Name = "dsTitleStyle")]
        public ScreenDesignFontStyle DSTitleStyle { get; set; }

        [DataMember(Name = "dsTitleRightBind")]
        public int? DSTitleRightBind { get; set; }

        [DataMember(Name = "dsTitleRightStyle")]
        public ScreenDesignFontStyle DSTitleRightStyle { get; set; }

        [DataMember(Name = "dsSubtitleBind")]
        public int? DSSubtitleBind { get; set; }

        [DataMember(Name = "dsSubtitleStyle")]
        public ScreenDesignFontStyle DSSubtitleStyle { get; set; }

        [DataMember(Name = "dsSubtitleRightBind")]
        public int? DSSubtitleRightBind { get; set; }

        [DataMember(Name = "dsSubtitleRightStyle")]
        public ScreenDesignFontStyle DSSubtitleRightStyle { get; set; }

        [DataMember(Name = "dsThumbnailBind")]
        public int? DSThumbnailBind { get; set; }

        [DataMember(Name = "dsRowBg")]
        public string DSRowBg { get; set; }

        [DataMember(Name = "dsRowBgBind")]
        public int? DSRowBgBind { get; set; }

        [DataMember(Name = "interaction")]
        public ScreenDesignInteraction Interaction { get; set; }

        [DataMember(Name = "addForm")]
        public string AddForm { get; set; }

        [DataMember(Name = "dsGroupByBind")]
        public int? DSGroupByBind { get; set; }
    }
}
