// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Linq;
using System.Reflection;
using Android.StandIn;

namespace Android.Content.PM
{
    /// <summary>Installed packages. The only one here is the app itself, versioned by its assembly.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        internal PackageManager()
        {
        }

        /// <summary>The app's own package (its version name from the app assembly's version); any other name is not installed.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Host.PackageName)
                throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = AppVersion() };
        }

        /// <summary>The informational version of the assembly holding the app's Resource class (else the entry assembly), without a "+build" suffix.</summary>
        static string AppVersion()
        {
            var assembly = AppResources.ResourceType?.Assembly ?? Assembly.GetEntryAssembly();
            if (assembly == null)
                return null;
            var informational = assembly.GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
                return informational.Split('+')[0];
            return assembly.GetName().Version?.ToString();
        }

        /// <summary>No package of that name is installed.</summary>
        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException()
            {
            }

            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}
