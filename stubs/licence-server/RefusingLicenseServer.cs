/*
 * STAND-IN, not the real licence server. The program's licence client (PolarLicenseClient) talks
 * to Polar's licence-key API, which can't be reached here; this small HTTP server listens on
 * 127.0.0.1 only and refuses every request with HTTP 403 and a JSON body
 * {"error": "NotPermitted", "detail": "..."}, so activation, validation and deactivation all fail
 * the way a refusing server makes them fail. Point the program at it with the environment variable
 * UVG_LICENSE_SERVER=http://127.0.0.1:PORT. The tests start it in-process on a free port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolneRel.Stubs;

public sealed class RefusingLicenseServer : IDisposable
{
    /// <summary>The detail text of every refusal.</summary>
    public const string Detail =
        "Refused by the local stand-in licence server: it refuses every request (no licence server here).";

    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private int _requests;

    private RefusingLicenseServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public int Port { get; }

    /// <summary>The address to give the client (or UVG_LICENSE_SERVER).</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>How many requests were refused so far.</summary>
    public int Requests => Volatile.Read(ref _requests);

    /// <summary>Starts on the given port, or on a free one when port is 0.</summary>
    public static RefusingLicenseServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new RefusingLicenseServer(port);
    }

    private async Task ServeAsync()
    {
        var body = Encoding.UTF8.GetBytes("{\"error\":\"NotPermitted\",\"detail\":\"" + Detail + "\"}");
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            Interlocked.Increment(ref _requests);
            using var response = context.Response;
            response.StatusCode = 403;
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose()
    {
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
