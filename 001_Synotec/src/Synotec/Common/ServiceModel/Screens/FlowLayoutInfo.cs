/*
 * Describes a responsive layout: an id plus breakpoints that each give a column count for a
 * display-width range, where either bound may be absent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class FlowLayoutInfo
    {
        [DataMember(Name = "layoutId")]
        public string LayoutId {get; set;} = null!;

        /// <summary>
        /// Starts as an empty list, so a layout with no breakpoints can be enumerated without a
        /// null check.
        /// </summary>
        [DataMember(Name = "breakpoints")]
        public List<FlowLayoutBreakpoint> Breakpoints {get; set;} = new();
    }

    [DataContract]
    public class FlowLayoutBreakpoint
    {
        [DataMember(Name = "minDisplayWidth")]
        public int? MinDisplayWidth {get; set;}

        [DataMember(Name = "maxDisplayWidth")]
        public int? MaxDisplayWidth {get; set;}

        [DataMember(Name = "columnCount")]
        public int ColumnCount {get; set;}
    }
}
