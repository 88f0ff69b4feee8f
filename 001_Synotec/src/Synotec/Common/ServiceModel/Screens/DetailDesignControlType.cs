/*
 * Control kinds on a detail screen design, named in lower camel case.
 */
using ServiceStack;

namespace Synotec.Common.ServiceModel.Screens
{
    public enum DetailDesignControlType
    {
        titleBar,
        sectionHeader,
        detailLine,
        spacer
    }
}
