// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Net.Http
{
    /// <summary>
    /// android.net.http.SslCertificate. The app only names it in a <c>using static</c>, so it stays empty
    /// (no nested types or static members that could shadow the app's names).
    /// </summary>
    public class SslCertificate : Java.Lang.Object
    {
    }
}
