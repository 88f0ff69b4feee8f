// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Util
{
    /// <summary>The system log, written to standard error.</summary>
    public static class Log
    {
        static int Write(string level, string tag, string msg)
        {
            System.Console.Error.WriteLine(level + "/" + tag + ": " + msg);
            return 0;
        }

        public static int Debug(string tag, string msg) => Write("D", tag, msg);

        public static int Info(string tag, string msg) => Write("I", tag, msg);

        public static int Warn(string tag, string msg) => Write("W", tag, msg);

        public static int Error(string tag, string msg) => Write("E", tag, msg);

        public static int Verbose(string tag, string msg) => Write("V", tag, msg);
    }
}
