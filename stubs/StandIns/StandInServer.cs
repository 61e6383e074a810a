// STAND-IN: the small HTTP host shared by the stand-in servers in this folder (panel, update and
// licence servers). It listens on 127.0.0.1 only; it is not any real service.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AgendaPlayer.StandIns;

public abstract class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Listens on 127.0.0.1 at <paramref name="port"/>, or at a free port when it is 0.</summary>
    protected StandInServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    protected abstract Task HandleAsync(HttpListenerContext context);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(context); }
                catch { try { context.Response.StatusCode = 500; } catch { } }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }

    protected static async Task WriteJsonAsync(HttpListenerResponse response, object value, int status = 200)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    protected static async Task WriteTextAsync(HttpListenerResponse response, string text, string contentType)
    {
        var body = Encoding.UTF8.GetBytes(text);
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    /// <summary>Sends a file's bytes, honouring a single "bytes=N-" or "bytes=N-M" range.</summary>
    protected static async Task WriteBytesAsync(HttpListenerContext context, byte[] data, string contentType)
    {
        long from = 0, to = data.Length - 1;
        var range = context.Request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal))
        {
            var parts = range[6..].Split('-');
            from = long.Parse(parts[0]);
            if (parts.Length > 1 && parts[1].Length > 0) to = Math.Min(long.Parse(parts[1]), to);
            if (from > to)
            {
                context.Response.StatusCode = 416;
                return;
            }

            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
        }

        context.Response.AddHeader("Accept-Ranges", "bytes");
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = to - from + 1;
        await context.Response.OutputStream.WriteAsync(data.AsMemory((int)from, (int)(to - from + 1)));
    }

    public void Dispose() => _listener.Close();
}
