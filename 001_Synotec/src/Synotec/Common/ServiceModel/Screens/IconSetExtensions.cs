/*
 * Classifies icon sets as solid by membership in a fixed set. Any IconSet value outside the six
 * listed returns false from IsSolid.
 */
using System.Collections.Generic;

namespace Synotec.Common.ServiceModel.Screens
{
    public static class IconSetExtensions
    {
        /// <summary>
        /// Shared by every call; it is never modified after initialization here.
        /// </summary>
        private static HashSet<IconSet> SolidIconSets = new HashSet<IconSet>(){
            IconSet.Default,
            IconSet.IOSFilled,
            IconSet.IOSOutline,
            IconSet.Lollipop,
            IconSet.Win8,
            IconSet.Win10
        };

        public static bool IsSolid(this IconSet iconSet)
        {
            return SolidIconSets.Contains(iconSet);
        }
    }
}
