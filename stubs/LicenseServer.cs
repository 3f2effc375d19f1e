// Stand-in for the product's license server: an HTTP server on 127.0.0.1 that reads each
// activation or refresh and always refuses it. Point the app at it with the Preferences
// setting LicenseService.KeyServer.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn;

public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}/api/license/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }

    /// <summary>The request bodies received.</summary>
    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var request = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (Requests) Requests.Add(request);
            var body = Encoding.UTF8.GetBytes("{\"responseResult\":\"Failed\",\"message\":\"This license key is not valid.\"}");
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
