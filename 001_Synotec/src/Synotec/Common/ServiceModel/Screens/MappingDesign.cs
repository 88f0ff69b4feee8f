/*
 * Models a map screen design as a list of typed controls, with GetTitleBar, GetFilterBar and
 * GetPin each returning the first control of one type, or null. MappingDesignControl holds the
 * settings for all those control types: map type and tile source, search and filter options,
 * bindings for coordinates, title, subtitle and pin colour, cluster styling, an interaction and an
 * overlay. Its constructor gives every new control the pin colour "#00FF00".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class MappingDesign : ScreenDesignBase
    {
        [DataMember(Name = "controls")]
        public List<MappingDesignControl> Controls { get; set; }

        public MappingDesignControl GetTitleBar()
        {
            // FirstOrDefault throws ArgumentNullException when Controls is null, and any controls
            // of the same type after the first are ignored.
            return this.Controls.FirstOrDefault(c => c.Type == MappingDesignControlType.titleBar);
        }

        public MappingDesignControl GetFilterBar()
        {
            return this.Controls.FirstOrDefault(c => c.Type == MappingDesignControlType.filterBar);
        }

        public MappingDesignControl GetPin()
        {
            return this.Controls.FirstOrDefault(c => c.Type == MappingDesignControlType.mapPin);
        }
    }

    [DataContract]
    public class MappingDesignControl : ScreenDesignControlBase
    {
        public MappingDesignControl()
        {
            // Only code that runs this constructor gets the default. A serializer that creates
            // objects without calling constructors, as DataContractSerializer does, leaves
            // PinColor null unless the payload contains "pinColor".
            this.PinColor = "#00FF00";
        }

        [DataMember(Name = "type")]
        public MappingDesignControlType Type { get; set; }

        [DataMember(Name = "dataSource")]
        public string DataSource { get; set; }

        [DataMember(Name = "showUser")]
        public bool? ShowUser { get; set; }

        [DataMember(Name = "mapType")]
        public GeoMapType MapType { get; set; }

        [DataMember(Name = "mapTileSourceUrl")]
        public string MapTileSourceUrl { get; set; }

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

        [DataMember(Name = "coordBind")]
        public int? CoordBind { get; set; }

        [DataMember(Name = "titleBind")]
        public int? TitleBind { get; set; }

        [DataMember(Name = "titleStyle")]
        public ScreenDesignFontStyle TitleStyle { get; set; }

        [DataMember(Name = "subtitleBind")]
        public int? SubtitleBind { get; set; }

        [DataMember(Name = "subtitleStyle")]
        public ScreenDesignFontStyle SubtitleStyle { get; set; }

        [DataMember(Name = "pinColor")]
        public string PinColor { get; set; }

        /// <summary>
        /// A fixed PinColor and a nullable PinColorBind both exist; this class does not choose
        /// between them.
        /// </summary>
        [DataMember(Name = "pinColorBind")]
        public int? PinColorBind { get; set; }

        [DataMember(Name = "disableCondStyles")]
        public bool? DisableCondStyles { get; set; }

        [DataMember(Name = "clusterColor")]
        public string ClusterColor { get; set; }

        [DataMember(Name = "clusterStyle")]
        public ScreenDesignFontStyle ClusterStyle { get; set; }

        [DataMember(Name = "interaction")]
        public ScreenDesignInteraction Interaction { get; set; }

        [DataMember(Name = "overlayGeo")]
        public string OverlayGeo { get; set; }
    }
}
