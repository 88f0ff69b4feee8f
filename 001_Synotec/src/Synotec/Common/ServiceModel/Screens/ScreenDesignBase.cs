/*
 * Shared base for screen designs, carrying title, language metadata and designer revision under
 * their wire names. DESIGNER_VERSION fixes the value 107 as a constant.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Synotec.Common.Utils;

namespace Synotec.Common.ServiceModel.Screens
{
    public class ScreenDesignBase
    {
        public const int DESIGNER_VERSION = 107;

        [DataMember(Name = "title")]
        public string Title {get; set;}

        [DataMember(Name = "metadata")]
        public List<ScreenDesignMeta> Metadata {get; set;}

        [DataMember(Name = "designerRev")]
        public int DesignerRev {get; set;}
    }
}
