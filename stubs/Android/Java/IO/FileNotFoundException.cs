// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.IO
{
    /// <summary>java.io.FileNotFoundException (a subclass of IOException).</summary>
    public class FileNotFoundException : IOException
    {
        public FileNotFoundException()
        {
        }

        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}
