/*
 * Opens a TCP connection to an origin with Nagle's algorithm disabled and returns a NetworkStream
 * that owns the socket.
 */
using System.Net.Sockets;

namespace Zaldelin.Core;

internal sealed class TcpOriginDialer : IOriginDialer
{
    public async Task<Stream> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var sock = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Connecting is limited to 15 seconds, or less if the caller's token cancels first.
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            await sock.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return new NetworkStream(sock, ownsSocket: true);
        }
        catch
        {
            // On any failure, including that timeout, the socket is disposed before rethrowing.
            sock.Dispose();
            throw;
        }
    }
}
