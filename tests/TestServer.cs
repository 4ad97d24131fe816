using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MeltaLin.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 and a free port, answering each request with what the
/// test's handler returns; it records the requested paths and queries.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, (int Status, byte[] Body)> _handler;

    public string BaseUrl { get; }
    public List<string> Requests { get; } = new();

    public TestServer(Func<HttpListenerRequest, (int Status, byte[] Body)> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public static (int Status, byte[] Body) Json(string json, int status = 200) => (status, Encoding.UTF8.GetBytes(json));

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        try
        {
            lock (Requests) Requests.Add(context.Request.Url!.PathAndQuery);
            var (status, body) = _handler(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch
        {
            // The client may hang up mid-answer (LibVLC does when it stops).
        }
    }

    public void Dispose() => _listener.Close();
}
