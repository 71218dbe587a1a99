using System.Net;
using System.Net.Sockets;

namespace PS5Translator.Tests;

internal static class Loopback
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 at a port the system picks. HttpListener cannot bind port 0, so a
    /// free port is taken from a probe socket; if something else grabs it meanwhile, another is tried.
    /// </summary>
    public static HttpListener StartHttpListener(out int port)
    {
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return listener;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                listener.Close();
            }
        }
    }
}
