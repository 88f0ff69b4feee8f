using System;

namespace Synotec.Common
{
    /// <summary>
    /// What the capture app reports for one gallery image: when it was taken and where, as a GPS
    /// text ("lat lon ...").
    /// </summary>
    public class GalleryImageData
    {
        public DateTime ImageDate { get; set; }

        public string GeoData { get; set; }
    }
}
