using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// The map tile source the server sets for the app.
    /// </summary>
    [DataContract]
    public class MappingSettings
    {
        [DataMember]
        public string TileProvider { get; set; }

        [DataMember]
        public string TileUrl { get; set; }

        [DataMember]
        public string TileAttribution { get; set; }
    }
}
