using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace DictionaryCatalog;

/// <summary>
/// Connection factory for <see cref="System.Net.Http.SocketsHttpHandler"/>.
///
/// Races connection attempts across the resolved addresses of a host:
///   1. IPv6 and IPv4 addresses are interleaved (IPv6 first), unless the
///      IPv4 fallback window is active, in which case IPv4 addresses go first.
///   2. Up to six addresses are tried; a new attempt starts every 250 ms while
///      earlier attempts keep running.
///   3. The first connected socket wins; the other attempts are cancelled and
///      any sockets they still produce are disposed in the background.
///   4. When an IPv4 socket wins although IPv6 candidates were tried, IPv4 is
///      preferred for the fallback window (10 min by default).
/// </summary>
public sealed class SocketConnector
{
    /// <summary>How long IPv4 addresses are preferred after IPv6 lost a race.</summary>
    public static readonly TimeSpan DefaultFallbackDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// UTC ticks until which IPv4 addresses are preferred; 0 when no fallback
    /// window is set.
    /// </summary>
    private static long TempBorderTick;

    /// <summary>
    /// Whether the IPv4 fallback window is currently set and still valid.
    /// </summary>
    public static bool IsInFallbackWindow(DateTimeOffset? now = null)
    {
        long borderedTick = Volatile.Read(ref TempBorderTick);
        // Zero marks "no window". Any window that has been set holds a positive tick count.
        if (borderedTick > 0)
        {
            DateTimeOffset timeNow = now ?? DateTimeOffset.UtcNow;
            return timeNow.UtcTicks < borderedTick;
        }
        return false;
    }

    /// <summary>
    /// Prefers IPv4 addresses from now on for the given duration
    /// (<see cref="DefaultFallbackDelay"/> when none is given).
    /// </summary>
    public static void SetFallbackWindow(
        DateTimeOffset? now = null,
        TimeSpan? shortlivedBorder = null)
    {
        DateTimeOffset timeNow = now ?? DateTimeOffset.UtcNow;
        TimeSpan border = shortlivedBorder ?? DefaultFallbackDelay;
        long newBorderT = (timeNow + border).UtcTicks;
        // Last writer wins. Overlapping races each restart the window from their own current time.
        Volatile.Write(ref TempBorderTick, newBorderT);
    }

    /// <summary>
    /// Immediately ends the IPv4 fallback window.
    /// </summary>
    public static void ClearFallbackWindow()
    {
        Volatile.Write(ref TempBorderTick, 0);
    }

    /// <summary>
    /// Returns the addresses in connect order. IPv6 and IPv4 addresses are
    /// interleaved (IPv6 first) unless <paramref name="preferIPv4"/> is set or
    /// one family is missing; then IPv4 addresses come first, followed by IPv6.
    /// Addresses of other families always come last.
    /// </summary>
    public static IPAddress[] OrderAddresses(
        IReadOnlyList<IPAddress> addrs,
        bool preferIPv4)
    {
        if (addrs.Count == 0)
        {
            return Array.Empty<IPAddress>();
        }
        else if (addrs.Count == 1)
        {
            return new[] { addrs[0] };
        }
        else
        {
            var aOut = new List<IPAddress>(addrs.Count);
            var aaaaOut = new List<IPAddress>(addrs.Count);
            var rand0 = new List<IPAddress>(0);
            for (int i = 0; i < addrs.Count; i++)
            {
                IPAddress ip = addrs[i];
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    aOut.Add(ip);
                }
                else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    aaaaOut.Add(ip);
                }
                else
                {
                    rand0.Add(ip);
                }
            }
            var re = new List<IPAddress>(addrs.Count);
            // Interleaving needs both families. With either one missing, the order falls back to
            // IPv4, IPv6, then other families.
            if (aOut.Count == 0 || preferIPv4 || aaaaOut.Count == 0)
            {
                // No interleaving: IPv4 first, then IPv6, then the rest.
                re.AddRange(aOut);
                re.AddRange(aaaaOut);
                re.AddRange(rand0);
                return re.ToArray();
            }
            // Alternates the families, IPv6 first, then appends the longer family's leftovers. For
            // example, IPv6 [a, b] and IPv4 [x, y, z] give a, x, b, y, z.
            var remaining = Math.Max(aOut.Count, aaaaOut.Count);
            for (int i = 0; i < remaining; i++)
            {
                if (i < aaaaOut.Count)
                {
                    re.Add(aaaaOut[i]);
                }
                if (i < aOut.Count)
                {
                    re.Add(aOut[i]);
                }
            }
            re.AddRange(rand0);
            return re.ToArray();
        }
    }

    /// <summary>
    /// Acquires a stream connected to the endpoint exposed by the context.
    /// </summary>
    public static async ValueTask<Stream> ConnectStreamAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        Exception? exc = null;
        { // DnsEndPoint
            var dns = context.DnsEndPoint;
            var host = dns.Host;
            var port = dns.Port;
            IPAddress[] addrs0;
            if (IPAddress.TryParse(host, out var address))
            {
                // It's an IP address, no DNS lookup needed.
                addrs0 = new[] { address };
            }
            else
            {
                addrs0 = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
                // An empty lookup result is reported as HostNotFound rather than falling through
                // with no candidates.
                if (addrs0.Length == 0)
                {
                    throw new SocketException((int)SocketError.HostNotFound);
                }
            }
            bool preferIPv4 = IsInFallbackWindow();
            IPAddress[] resolved = OrderAddresses(addrs0, preferIPv4);
            // A single candidate is not raced. Its failure propagates directly and the fallback
            // window is left untouched.
            if (resolved.Length == 1)
            {
                // Single candidate, connect directly.
                var newSocket = await ConnectToTcp(resolved[0], port, cancellationToken).ConfigureAwait(false);
                // ownsSocket makes disposing the stream also close the socket.
                return new NetworkStream(newSocket, ownsSocket: true);
            }
            { // Race the candidates, starting a new attempt every 250 ms
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    const int attemptDelay = 250;
                    List<Task<Socket?>> pending = new(Math.Min(resolved.Length, 6));
                    exc = null;
                    // At most six addresses are tried. With eight resolved addresses, the last two
                    // are never attempted, and the sixth starts no earlier than 1250 ms.
                    int HESize = Math.Min(resolved.Length, 6);
                    bool hasIPv6Address = false;
                    for (int i = 0; i < HESize; i++)
                    {
                        var ipFamily = resolved[i];
                        if (ipFamily.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            hasIPv6Address = true;
                        }
                        var tConnect = ConnectToTcp(
                            ipFamily,
                            port,
                            cts.Token,
                            onExceptionOut: e => exc = e);
                        pending.Add(tConnect);
                        bool nextisLast = i + 1 >= HESize;
                        // On the last started attempt the wait has no delay (-1), so it returns
                        // only when a socket connects or every pending attempt has failed.
                        if (await ConnectToTcp(pending, nextisLast ? -1 : attemptDelay, cancellationToken).ConfigureAwait(false) is Socket newSocket)
                        {
                            // Cancelling the linked source stops the losing attempts. Any that
                            // connect anyway are disposed by ConsumeRemainingTasks.
                            cts.Cancel();
                            ConsumeRemainingTasks(pending, newSocket);
                            // hasIPv6Address covers only the attempts started so far. An IPv4 win
                            // before any IPv6 attempt does not set the window.
                            if (hasIPv6Address && newSocket.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // IPv4 won although IPv6 was tried; prefer IPv4 for a while.
                                SetFallbackWindow();
                            }
                            return new NetworkStream(newSocket, ownsSocket: true);
                        }
                    }
                    // Runs only after all attempts are started, waiting for the stragglers until
                    // one connects or the list empties.
                    while (pending.Count > 0)
                    {
                        if (await ConnectToTcp(pending, -1, cancellationToken).ConfigureAwait(false) is Socket newSocket)
                        {
                            cts.Cancel();
                            ConsumeRemainingTasks(pending, newSocket);
                            if (hasIPv6Address && newSocket.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // IPv4 won although IPv6 was tried; prefer IPv4 for a while.
                                SetFallbackWindow();
                            }
                            return new NetworkStream(newSocket, ownsSocket: true);
                        }
                    }
                    // Caller cancellation is reported as cancellation rather than as the last
                    // connect error.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw exc ?? new SocketException((int)SocketError.HostUnreachable);
                }
                finally
                {
                    if (cts is not null)
                    {
                        cts.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Connects a socket to the specified IP address and port; the socket is
    /// disposed when the connect fails.
    /// </summary>
    private static async Task<Socket> ConnectToTcp(
        IPAddress address,
        int port,
        CancellationToken cToken
        )
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // Disables Nagle's algorithm so small writes are sent without waiting to coalesce.
        socket.NoDelay = true;
        try
        {
            await socket.ConnectAsync(address, port, cToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Like the above, but returns null on failure and passes every exception
    /// except cancellation to an output delegate.
    /// </summary>
    private static async Task<Socket?> ConnectToTcp(
        IPAddress address,
        int port,
        CancellationToken cToken,
        Action<Exception> onExceptionOut
        )
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.NoDelay = true;
        try
        {
            await socket.ConnectAsync(address, port, cToken).ConfigureAwait(false);
            return socket;
        }
        catch (Exception e)
        {
            socket.Dispose();
            if (e is not OperationCanceledException)
            {
                onExceptionOut(e);
            }
            // Returning null keeps one failed attempt from faulting the Task.WhenAny race.
            return (Socket?)null;
        }
    }

    /// <summary>
    /// Waits until one of the pending connect attempts yields a socket.
    /// Finished attempts are removed from the list. Returns null when the
    /// attempt delay elapses first (-1 waits without a delay) or when no
    /// attempt is left.
    /// </summary>
    private static async Task<Socket?> ConnectToTcp(
        List<Task<Socket?>> pending,
        int attemptDelay,
        CancellationToken cToken)
    {
        while (pending.Count > 0)
        {
            // A fresh delay is created on each pass, so a failure restarts the 250 ms clock. For
            // example, if an attempt fails after 100 ms, the next attempt starts at about 350 ms
            // rather than 250 ms.
            var timeout = attemptDelay == -1
                ? null
                : Task.Delay(attemptDelay, cToken);
            var newPending = timeout is null
                ? pending.ToArray()
                : pending.Cast<Task>().Append(timeout).ToArray();
            var completed = await Task.WhenAny(newPending).ConfigureAwait(false);
            if (completed == timeout)
            {
                // The delay uses the caller's token. On cancellation it completes first, and this
                // turns it into an OperationCanceledException instead of a plain timeout.
                cToken.ThrowIfCancellationRequested();
                return null;
            }
            // Attempt tasks come from the overload that returns null instead of throwing, so
            // awaiting a finished one yields a socket or null.
            if (completed is Task<Socket?> wb)
            {
                pending.Remove(wb);
                if (await wb.ConfigureAwait(false) is Socket newSocket)
                {
                    return newSocket;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Disposes, in the background, every socket that the remaining attempts
    /// still produce, except the one that is kept.
    /// </summary>
    private static void ConsumeRemainingTasks(List<Task<Socket?>> remaining, Socket kept)
    {
        if (remaining.Count == 0)
        {
            return;
        }
        // Copies the list so the background loop does not depend on the caller's list.
        var tasks = remaining.ToArray();
        _ = Task.Run(async () =>
        {
            foreach (var task in tasks)
            {
                try
                {
                    var socket = await task.ConfigureAwait(false);
                    if (socket != null && socket != kept)
                    {
                        socket.Dispose();
                    }
                }
                catch
                {
                }
            }
        });
    }
}
