/*
 * Empty subclass that exposes the inherited designer resource members under this namespace.
 */
namespace BackgroundUploaderBinding
{
    public class Resource : _Microsoft.Android.Resource.Designer.Resource
    {
        public Resource()
        {
        }
    }
}
