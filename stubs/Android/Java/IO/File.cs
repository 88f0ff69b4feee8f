// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.IO
{
    /// <summary>java.io.File over a local path.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public File(File parent, string child)
        {
            Path = System.IO.Path.Combine(parent.Path, child);
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public string Name => System.IO.Path.GetFileName(Path);

        public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);

        public bool IsDirectory => System.IO.Directory.Exists(Path);

        public bool Mkdirs()
        {
            if (System.IO.Directory.Exists(Path))
                return false;
            System.IO.Directory.CreateDirectory(Path);
            return true;
        }

        public bool SetReadable(bool readable, bool ownerOnly) => Exists();

        public override string ToString() => Path;
    }
}
