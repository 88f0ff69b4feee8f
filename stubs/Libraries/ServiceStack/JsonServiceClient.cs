// Stand-in for ServiceStack's JsonServiceClient (ServiceStack.Client), which no registry here
// serves: a JSON client for the app's REST API over HttpClient, (de)serialising with the served
// ServiceStack.Text, with the members the app calls.

using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using ServiceStack.Text;

namespace ServiceStack
{
    /// <summary>
    /// Sends requests as JSON to BaseUri + a relative path (or to an absolute URL) and reads JSON
    /// answers. An error status becomes a WebServiceException; no answer at all (no connection,
    /// timeout) becomes a WebException, as with the HttpWebRequest-based original.
    /// </summary>
    public class JsonServiceClient : IDisposable
    {
        private const string JsonContentType = "application/json";

        // One connection pool for all clients; timeouts are per request and cookies are not kept.
        private static readonly HttpClient Http = new(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        public JsonServiceClient()
        {
        }

        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri;
        }

        public string BaseUri { get; set; }

        /// <summary>
        /// Time allowed for each request; 100 seconds when not set.
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        /// <summary>
        /// Headers sent with every request.
        /// </summary>
        public NameValueCollection Headers { get; } = new();

        public TResponse Get<TResponse>(string relativeOrAbsoluteUrl)
        {
            return SendAsync<TResponse>(HttpMethod.Get, relativeOrAbsoluteUrl, null).GetAwaiter().GetResult();
        }

        public Task<TResponse> GetAsync<TResponse>(string relativeOrAbsoluteUrl)
        {
            return SendAsync<TResponse>(HttpMethod.Get, relativeOrAbsoluteUrl, null);
        }

        public TResponse Post<TResponse>(string relativeOrAbsoluteUrl, object request)
        {
            return SendAsync<TResponse>(HttpMethod.Post, relativeOrAbsoluteUrl, ToJsonContent(request)).GetAwaiter().GetResult();
        }

        public Task<TResponse> PutAsync<TResponse>(string relativeOrAbsoluteUrl, object request)
        {
            return SendAsync<TResponse>(HttpMethod.Put, relativeOrAbsoluteUrl, ToJsonContent(request));
        }

        /// <summary>
        /// Posts the stream as multipart/form-data, as the part named fieldName with the given file
        /// name and type.
        /// </summary>
        public TResponse PostFile<TResponse>(string relativeOrAbsoluteUrl, Stream fileToUpload, string fileName, string mimeType, string fieldName = "file")
        {
            var file = new StreamContent(fileToUpload);
            file.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
            var content = new MultipartFormDataContent { { file, fieldName, fileName } };
            return SendAsync<TResponse>(HttpMethod.Post, relativeOrAbsoluteUrl, content).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Nothing to release: the connections are shared by all clients.
        /// </summary>
        public void Dispose()
        {
        }

        private static HttpContent ToJsonContent(object request)
        {
            var json = request == null ? "{}" : JsonSerializer.SerializeToString(request, request.GetType());
            return new StringContent(json, System.Text.Encoding.UTF8, JsonContentType);
        }

        private string ToUrl(string relativeOrAbsoluteUrl)
        {
            if (BaseUri == null
                || relativeOrAbsoluteUrl.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || relativeOrAbsoluteUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
            {
                return relativeOrAbsoluteUrl;
            }
            return BaseUri.CombineWith(relativeOrAbsoluteUrl);
        }

        private async Task<TResponse> SendAsync<TResponse>(HttpMethod method, string relativeOrAbsoluteUrl, HttpContent content)
        {
            using var request = new HttpRequestMessage(method, ToUrl(relativeOrAbsoluteUrl)) { Content = content };
            request.Headers.Accept.ParseAdd(JsonContentType);
            foreach (string name in Headers)
            {
                request.Headers.TryAddWithoutValidation(name, Headers.GetValues(name));
            }

            var timeout = Timeout ?? TimeSpan.FromSeconds(100);
            using var timer = new CancellationTokenSource(timeout);
            HttpResponseMessage response;
            string body;
            try
            {
                response = await Http.SendAsync(request, timer.Token).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync(timer.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException e) when (timer.IsCancellationRequested)
            {
                throw new WebException($"The request timed out after {timeout.TotalSeconds} seconds.", e, WebExceptionStatus.Timeout, null);
            }
            catch (HttpRequestException e)
            {
                throw new WebException(e.Message, e, ToWebExceptionStatus(e.HttpRequestError), null);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new WebServiceException((int)response.StatusCode, response.ReasonPhrase ?? response.StatusCode.ToString(), ReadResponseStatus(body));
                }
                if (typeof(TResponse) == typeof(string))
                {
                    return (TResponse)(object)body;
                }
                return JsonSerializer.DeserializeFromString<TResponse>(body);
            }
        }

        /// <summary>
        /// The ResponseStatus of an error body such as {"ResponseStatus":{"ErrorCode":...}}, or null
        /// when the body is not JSON or carries none. Names match in any case.
        /// </summary>
        private static ResponseStatus ReadResponseStatus(string body)
        {
            if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith('{'))
            {
                return null;
            }
            try
            {
                return JsonSerializer.DeserializeFromString<ErrorBody>(body)?.ResponseStatus;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private sealed class ErrorBody
        {
            public ResponseStatus ResponseStatus { get; set; }
        }

        private static WebExceptionStatus ToWebExceptionStatus(HttpRequestError error)
        {
            return error switch
            {
                HttpRequestError.NameResolutionError => WebExceptionStatus.NameResolutionFailure,
                HttpRequestError.ConnectionError => WebExceptionStatus.ConnectFailure,
                HttpRequestError.SecureConnectionError => WebExceptionStatus.SecureChannelFailure,
                HttpRequestError.ResponseEnded => WebExceptionStatus.ReceiveFailure,
                _ => WebExceptionStatus.UnknownError,
            };
        }
    }
}
