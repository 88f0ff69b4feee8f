namespace Synotec.Common
{
    /// <summary>
    /// Holds HTTP method names as uppercase constants. Because they are const, their values are
    /// compiled into each caller.
    /// </summary>
    public static class HttpVerbConstants
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string DELETE = "DELETE";
        public const string PATCH = "PATCH";
    }
}
