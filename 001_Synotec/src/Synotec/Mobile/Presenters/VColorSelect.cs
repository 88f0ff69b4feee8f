/*
 * Empty VLayout subclass with only a parameterless constructor.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters
{
    public class VColorSelect : VLayout
    {
        public VColorSelect()
        {
        }
    }
}
