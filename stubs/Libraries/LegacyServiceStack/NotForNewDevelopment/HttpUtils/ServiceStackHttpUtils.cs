// Stand-in for the legacy, HttpWebRequest-based ServiceStack HttpUtils the app kept under
// LegacyServiceStack.NotForNewDevelopment.HttpUtils, which no registry here serves. The served
// ServiceStack.Text HttpUtils works on HttpClient, whose filters take other types, so the
// requests are made here and the reading of the answer is handed on to it.

using System.Collections.Specialized;
using System.Net;
using ServiceStack;
using SsHttpUtils = ServiceStack.HttpUtils;

namespace LegacyServiceStack.NotForNewDevelopment.HttpUtils
{
    /// <summary>
    /// Sends a string to a URL and returns the answer's body. The request filter runs after the
    /// defaults are set, so it can change the timeout and headers; the response filter sees the
    /// answer before the body is read. An error status throws WebException with the response, which
    /// ServiceStack's GetStatus() and GetResponseBody() read.
    /// </summary>
    public static class ServiceStackHttpUtils
    {
        private const string Json = "application/json";
        private const string Xml = "application/xml";
        private const string FormUrlEncoded = "application/x-www-form-urlencoded";

        public static string GetJsonFromUrl(string url, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "GET", null, null, Json, requestFilter, responseFilter);
        }

        public static string GetXmlFromUrl(string url, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "GET", null, null, Xml, requestFilter, responseFilter);
        }

        public static string PostToUrl(string url, string formData = null, string accept = "*/*", Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "POST", formData, FormUrlEncoded, accept, requestFilter, responseFilter);
        }

        public static string PutToUrl(string url, string formData = null, string accept = "*/*", Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "PUT", formData, FormUrlEncoded, accept, requestFilter, responseFilter);
        }

        public static string PatchToUrl(string url, string formData = null, string accept = "*/*", Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "PATCH", formData, FormUrlEncoded, accept, requestFilter, responseFilter);
        }

        public static string DeleteFromUrl(string url, string accept = "*/*", Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "DELETE", null, null, accept, requestFilter, responseFilter);
        }

        public static string PostJsonToUrl(string url, string json, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "POST", json, Json, Json, requestFilter, responseFilter);
        }

        public static string PutJsonToUrl(string url, string json, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "PUT", json, Json, Json, requestFilter, responseFilter);
        }

        public static string PatchJsonToUrl(string url, string json, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "PATCH", json, Json, Json, requestFilter, responseFilter);
        }

        public static string PostXmlToUrl(string url, string xml, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "POST", xml, Xml, Xml, requestFilter, responseFilter);
        }

        public static string PutXmlToUrl(string url, string xml, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "PUT", xml, Xml, Xml, requestFilter, responseFilter);
        }

        public static string PatchXmlToUrl(string url, string xml, Action<HttpWebRequest> requestFilter = null, Action<HttpWebResponse> responseFilter = null)
        {
            return SendStringToUrl(url, "PATCH", xml, Xml, Xml, requestFilter, responseFilter);
        }

        /// <summary>
        /// The pairs as a form body, e.g. "a=1&amp;b=x%20y"; a key with several values repeats.
        /// </summary>
        public static string ToFormUrlEncoded(this NameValueCollection queryParams)
        {
            var pairs = new List<string>();
            foreach (string key in queryParams)
            {
                foreach (var value in queryParams.GetValues(key) ?? Array.Empty<string>())
                {
                    pairs.Add(key.UrlEncode() + "=" + value.UrlEncode());
                }
            }
            return string.Join("&", pairs);
        }

        private static string SendStringToUrl(string url, string method, string requestBody, string contentType, string accept,
            Action<HttpWebRequest> requestFilter, Action<HttpWebResponse> responseFilter)
        {
            var webReq = (HttpWebRequest)WebRequest.Create(url);
            webReq.Method = method;
            if (contentType != null)
            {
                webReq.ContentType = contentType;
            }
            webReq.Accept = accept;
            webReq.UserAgent = SsHttpUtils.UserAgent;
            requestFilter?.Invoke(webReq);

            if (requestBody != null)
            {
                using var writer = new StreamWriter(webReq.GetRequestStream(), SsHttpUtils.UseEncoding);
                writer.Write(requestBody);
            }

            using var webRes = (HttpWebResponse)webReq.GetResponse();
            responseFilter?.Invoke(webRes);
            return webRes.ReadToEnd();
        }
    }
}
