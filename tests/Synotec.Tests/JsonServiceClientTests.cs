/*
 * Exercises the ServiceStack JsonServiceClient against a small HttpListener on a loopback port.
 * Each test builds a LoopbackServer with a handler that turns a request into a status and a JSON
 * body. The server's thread answers until Dispose closes the listener. One test checks how error
 * statuses with a ResponseStatus become WebServiceException; the other echoes the request to check
 * method, path, header and body.
 */
using System.Net;
using System.Net.Sockets;
using ServiceStack;

namespace Synotec.Tests;

public class JsonServiceClientTests
{
    public class Reply
    {
        public string Name { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    [Fact]
    public void AnErrorStatusWithAResponseStatusBecomesWebServiceException()
    {
        const string error = """{"ResponseStatus":{"ErrorCode":"PasswordPolicyException","Message":"Too short","Meta":{"PasswordPolicyRule":"MinLength"}}}""";
        // GET gets 400 and every other verb gets 500, so the two calls below can be told apart by
        // status.
        using var server = new LoopbackServer(request => (request.HttpMethod == "GET" ? 400 : 500, error));
        var client = new JsonServiceClient(server.BaseUri);

        var e = Assert.Throws<WebServiceException>(() => client.Get<Reply>("login?id=1"));
        Assert.Equal(400, e.StatusCode);
        Assert.Equal("PasswordPolicyException", e.ErrorCode);
        Assert.Equal("Too short", e.ErrorMessage);
        // The exception's Message is the server's message, not a generic HTTP text.
        Assert.Equal("Too short", e.Message);
        Assert.Equal("MinLength", e.ResponseStatus.Meta["PasswordPolicyRule"]);

        var put = client.PutAsync<Reply>("login", new Reply { Name = "x" });
        // The async call's failure reaches Wait() wrapped in an AggregateException whose inner
        // exception is the WebServiceException.
        var fault = Assert.IsType<WebServiceException>(Assert.Throws<AggregateException>(() => put.Wait()).InnerException);
        Assert.Equal(500, fault.StatusCode);
        Assert.Equal("PasswordPolicyException", fault.ErrorCode);
    }

    [Fact]
    public void ASuccessBodyIsDeserialisedAndTheRequestCarriesBodyAndHeaders()
    {
        using var server = new LoopbackServer(request =>
        {
            var body = new StreamReader(request.InputStream).ReadToEnd();
            // Quotes in the body become single quotes so the echo stays a valid JSON string, e.g.
            // {'Name':'n'}.
            return (200, $$"""{"Name":"{{request.HttpMethod}} {{request.Url.PathAndQuery}} {{request.Headers["AccessKey"]}} {{body.Replace("\"", "'")}}"}""");
        });
        var client = new JsonServiceClient(server.BaseUri);
        client.Headers.Add("AccessKey", "k1");

        var reply = client.Post<Reply>("events", new Reply { Name = "n" });

        // The path includes /api/ because the client's base URI ends in that segment.
        Assert.Equal("POST /api/events k1 {'Name':'n'}", reply.Name);
        Assert.Null(reply.ResponseStatus);
    }

    /// <summary>
    /// An HTTP server on a free loopback port answering every request with the handler's status and
    /// JSON body.
    /// </summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer(Func<HttpListenerRequest, (int Status, string Json)> handler)
        {
            // Port 0 makes the OS pick a free port. The probe is stopped so HttpListener can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            BaseUri = $"http://127.0.0.1:{port}/api/";
            _listener.Prefixes.Add(BaseUri);
            _listener.Start();
            // A background thread, so it does not keep the test process alive.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        // Closing the listener makes the blocked GetContext throw, which ends the
                        // loop.
                        return;
                    }
                    var (status, json) = handler(context.Request);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string BaseUri { get; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
