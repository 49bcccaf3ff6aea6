/*
 * Tests the engine's HTTP/1.1 plumbing: BufferedConn reading request heads and bodies, Http1Writer
 * framing upstream responses, and TcpOriginDialer opening a loopback connection. Each input is
 * Latin-1 text in a MemoryStream, so every case spells out the exact bytes on the wire.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zaldelin.Core;

namespace Zaldelin.Tests;

public sealed class EngineTests
{
    /// <summary>
    /// Latin-1 maps each char to one byte, so the string is the wire bytes unchanged.
    /// </summary>
    private static BufferedConn Conn(string text) => new(new MemoryStream(Encoding.Latin1.GetBytes(text)));

    [Fact]
    public async Task ReadsHeadsAfterBlankLinesWithLengthAndChunkedBodies()
    {
        // The leading blank lines are skipped. The second request has both Transfer-Encoding and
        // Content-Length; chunked wins, the chunk extension and the trailer are dropped, and 3 + 2
        // bytes give abcde.
        var conn = Conn("\r\n\r\nPOST /v1/messages?stream=1 HTTP/1.1\r\nHost: api\r\nContent-Length: 5\r\n\r\nhello"
            + "GET /next HTTP/1.1\r\nTransfer-Encoding: chunked\r\nContent-Length: 99\r\n\r\n3\r\nabc\r\n2;ext=1\r\nde\r\n0\r\nX-Trailer: 1\r\n\r\n");

        var head = (await conn.ReadHeadAsync(default))!;
        Assert.Equal(("POST", "/v1/messages?stream=1", "HTTP/1.1", "api"), (head.Method, head.Target, head.Version, head.Get("host")));
        Assert.Equal("hello", Encoding.ASCII.GetString(await conn.ReadBodyAsync(head, 1024, default)));

        head = (await conn.ReadHeadAsync(default))!;
        Assert.Equal("abcde", Encoding.ASCII.GetString(await conn.ReadBodyAsync(head, 1024, default)));
        // At end of stream, with no partial head, ReadHeadAsync returns null.
        Assert.Null(await conn.ReadHeadAsync(default));
    }

    [Fact]
    public async Task RefusesOversizedBodiesAndHeadsAndAPartialHead()
    {
        var conn = Conn("POST / HTTP/1.1\r\nContent-Length: 10\r\n\r\n0123456789");
        // A Content-Length of 10 over a 5-byte limit is refused; the chunked case below hits the
        // same limit with a single chunk of hex size A, ten bytes.
        await Assert.ThrowsAsync<BodyTooLargeException>(async () => await conn.ReadBodyAsync((await conn.ReadHeadAsync(default))!, 5, default));

        conn = Conn("POST / HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\nA\r\n0123456789\r\n0\r\n\r\n");
        await Assert.ThrowsAsync<BodyTooLargeException>(async () => await conn.ReadBodyAsync((await conn.ReadHeadAsync(default))!, 5, default));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Conn("GET / HTTP/1.1\r\nX-Big: " + new string('a', BufferedConn.MaxHeaderBytes + 1)).ReadHeadAsync(default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Conn("NONSENSE\r\n\r\n").ReadHeadAsync(default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => Conn("GET / HTTP/1.1\r\nHost: a").ReadHeadAsync(default));
    }

    private static async Task<(bool KeepAlive, string Text)> Write(string method, int status, string body,
        bool keepAlive = true, params (string, string)[] headers)
    {
        var output = new MemoryStream();
        var response = new UpstreamResponse(status, headers.Select(h => KeyValuePair.Create(h.Item1, h.Item2)).ToList(),
            new MemoryStream(Encoding.ASCII.GetBytes(body)));
        var kept = await Http1Writer.WriteResponseAsync(output, method, response, keepAlive, default);
        return (kept, Encoding.Latin1.GetString(output.ToArray()));
    }

    [Fact]
    public async Task WritesResponsesWithoutHopByHopHeadersAndFramesTheBody()
    {
        // Connection, Upgrade and the upstream Transfer-Encoding are dropped, and with no length
        // the body is chunked again: 5 bytes as one chunk, then the zero terminator.
        Assert.Equal((true, "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n0\r\n\r\n"),
            await Write("GET", 200, "hello", true, ("Connection", "keep-alive"), ("transfer-encoding", "chunked"),
                ("Content-Type", "text/plain"), ("Upgrade", "h2c")));

        // Of the duplicate Content-Length values the first is kept, and keepAlive false adds
        // Connection: close.
        Assert.Equal((false, "HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello"),
            await Write("GET", 200, "hello", false, ("Content-Length", "5"), ("Content-Length", "7")));

        // HEAD, 204 and 304 responses carry no body, so only the head is written, ending in its
        // blank line.
        foreach (var (method, status) in new[] { ("HEAD", 200), ("GET", 204), ("GET", 304) })
        {
            var (_, text) = await Write(method, status, "ignored");
            Assert.EndsWith("\r\n\r\n", text);
            Assert.DoesNotContain("Transfer-Encoding", text);
        }

        // A body shorter than its declared length makes the writer report that the connection is
        // not kept alive.
        Assert.False((await Write("GET", 200, "short", true, ("Content-Length", "10"))).KeepAlive);
    }

    [Fact]
    public async Task DialsAnOriginOnThisMachine()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var accepted = listener.AcceptTcpClientAsync();

        await using (var stream = await new TcpOriginDialer().ConnectAsync("127.0.0.1", port, default))
            await stream.WriteAsync("ping"u8.ToArray());
        using var server = await accepted;
        Assert.Equal("ping", await new StreamReader(server.GetStream()).ReadToEndAsync());

        listener.Stop();
        // Once the listener stops, the same port refuses the connection and the dialer surfaces
        // the SocketException.
        await Assert.ThrowsAsync<SocketException>(() => new TcpOriginDialer().ConnectAsync("127.0.0.1", port, default));
    }
}
