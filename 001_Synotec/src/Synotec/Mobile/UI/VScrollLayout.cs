using System.CodeDom;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.UI
{
    public partial class VScrollLayout : VLayout, IFlexScrollContainer
    {
    }
}
