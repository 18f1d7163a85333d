/*
 * Serves canned HTTP answers on a free loopback port for the updater tests. Answer registers a
 * status and a body per URL path, and a background loop replies to every request from that table.
 * Requests to any other path get 404 with an empty body. Routes should be added before requests
 * are sent, because the loop reads the same dictionary without locking.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AutoListSi.Tests;

/// 测试用的假后端：在 127.0.0.1 的空闲端口上按路径回答给定的状态码和内容。
sealed class FakeBackend : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, (int Status, byte[] Body)> routes = new();

    /// <summary>
    /// The port is picked once, when the object is created, and the listener prefix is built from
    /// it.
    /// </summary>
    public string BaseUrl { get; } = "http://127.0.0.1:" + FreePort();

    public FakeBackend()
    {
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        // The serve loop runs unawaited and ends only when Dispose closes the listener.
        _ = Serve();
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free port; stopping the listener releases it so
    /// HttpListener or a test can use the number.
    /// </summary>
    public static int FreePort()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    public FakeBackend Answer(string path, int status, string body) => Answer(path, status, Encoding.UTF8.GetBytes(body));

    public FakeBackend Answer(string path, int status, byte[] body)
    {
        // Registering the same path again replaces its earlier answer.
        routes[path] = (status, body);
        return this;
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            // Only the URL path is matched, so a query string does not change which answer is
            // chosen.
            var (status, body) = routes.GetValueOrDefault(ctx.Request.Url!.AbsolutePath, (404, []));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
