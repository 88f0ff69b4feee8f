/*
 * Pairs an optional required user type with a designer revision number.
 */
using NRosa.Core.Model;

namespace Synotec.Common.ServiceModel.Screens
{
    public class ScreenConfig
    {
        public UserType? UserTypeReqd {get; set;}

        public int DesignerRev {get; set;}
    }
}
