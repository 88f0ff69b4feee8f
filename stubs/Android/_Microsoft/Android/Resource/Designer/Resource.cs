// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>Base of the generated Resource classes of Android libraries.</summary>
    public class Resource
    {
        public Resource()
        {
        }
    }
}
