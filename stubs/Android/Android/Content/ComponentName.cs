// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content
{
    /// <summary>Names a component: package and class.</summary>
    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public ComponentName(Context pkg, System.Type cls) : this(pkg?.PackageName, cls.FullName)
        {
        }

        public string PackageName { get; }

        public string ClassName { get; }

        public string ShortClassName => ClassName;

        public override bool Equals(object obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;

        public override int GetHashCode() => (PackageName, ClassName).GetHashCode();

        public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
    }
}
