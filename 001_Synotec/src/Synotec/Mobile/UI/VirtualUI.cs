using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Base of the presenters and of the element tree. T, S, D and P read the current strings,
    /// styles, device and provider at each access, so a language or provider change shows at once.
    /// </summary>
    public abstract class VirtualUI : IDisposable
    {
        public static AppStrings T => AppStrings.Current;

        public static StylesBase S => AppConfig.Styles;

        public static DeviceBase D => AppConfig.DeviceInfo;

        public static Provider P => AppConfig.Provider;

        public static bool HasValue(string value) => value.HasValue();

        public static bool IsValidUrl(string url) => url.IsValidUrl();

        public virtual void Dispose()
        {
        }
    }
}
