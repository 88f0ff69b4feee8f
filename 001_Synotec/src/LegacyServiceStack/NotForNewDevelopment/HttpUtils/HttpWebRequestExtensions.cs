// Stand-in for SetRequestHeaders of the legacy ServiceStack HttpUtils (see
// stubs/Libraries/LegacyServiceStack), which no registry here serves. It lives in the app, not in
// stubs/Libraries, because it takes the app's own KeyValue (Synotec.Common).

using System.Net;
using Synotec.Common;

namespace LegacyServiceStack.NotForNewDevelopment.HttpUtils
{
    /// <summary>
    /// Headers for a request made through ServiceStackHttpUtils.
    /// </summary>
    public static class HttpWebRequestExtensions
    {
        /// <summary>
        /// Sets each named header (Content-Type and Accept included), replacing any value it had;
        /// entries without a name are skipped.
        /// </summary>
        public static void SetRequestHeaders(this HttpWebRequest request, List<KeyValue> headers)
        {
            foreach (var header in headers)
            {
                if (!string.IsNullOrWhiteSpace(header.Key))
                {
                    request.Headers[header.Key] = header.Val;
                }
            }
        }
    }
}
