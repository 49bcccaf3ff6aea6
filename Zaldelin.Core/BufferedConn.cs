/*
 * Wraps a connection stream to parse HTTP/1.x request heads and bodies from a growable read
 * buffer, while writes, flushes and disposal go straight to the inner stream. ReadHeadAsync calls
 * FillAsync until TakeHeadText finds the blank line that ends a head, and Parse then builds a
 * RequestHead from it. ReadBodyAsync reads the body after that. Line reads and body reads both use
 * the same _pos/_len window first, so bytes read ahead past a head are not lost.
 */
using System.IO;

namespace Zaldelin.Core;

internal sealed class BufferedConn : Stream
{
    private readonly Stream _inner;
    private byte[] _buf = new byte[16 * 1024];
    private int _pos, _len;

    public BufferedConn(Stream inner) => _inner = inner;

    /// <summary>
    /// Limit on pending bytes while searching for a head terminator or a line end. It is checked
    /// before each refill, so the buffer can hold this much plus one inner read.
    /// </summary>
    public const int MaxHeaderBytes = 64 * 1024;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override ValueTask<int> ReadAsync(Memory<byte> dst, CancellationToken ct = default)
    {
        // Leftover buffered bytes are returned first, up to dst.Length, without touching the inner
        // stream. Once they are drained, reads go straight to the inner stream and the buffer is
        // not refilled here.
        if (_pos < _len)
        {
            int c = Math.Min(dst.Length, _len - _pos);
            _buf.AsMemory(_pos, c).CopyTo(dst);
            _pos += c;
            return new ValueTask<int>(c);
        }
        return _inner.ReadAsync(dst, ct);
    }

    public override void Write(byte[] buffer, int offset, int count) =>
        _inner.Write(buffer, offset, count);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> src, CancellationToken ct = default) =>
        _inner.WriteAsync(src, ct);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        _inner.WriteAsync(buffer, offset, count, ct);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one inner read to the buffer and returns false at end of stream. Fully consumed data
    /// resets both indexes. A full buffer with consumed bytes at the front is compacted first: _pos
    /// 100 and _len 16384 moves 16284 bytes to index 0. If the buffer is still full, the array
    /// doubles.
    /// </summary>
    private async Task<bool> FillAsync(CancellationToken ct)
    {
        if (_pos == _len)
        {
            _pos = _len = 0;
        }
        else if (_pos > 0 && _len == _buf.Length)
        {
            Buffer.BlockCopy(_buf, _pos, _buf, 0, _len - _pos);
            _len -= _pos;
            _pos = 0;
        }
        if (_len == _buf.Length)
        {
            Array.Resize(ref _buf, _buf.Length * 2);
        }
        int r = await _inner.ReadAsync(_buf.AsMemory(_len), ct).ConfigureAwait(false);
        if (r == 0)
        {
            return false;
        }
        _len += r;
        return true;
    }

    public async Task<RequestHead?> ReadHeadAsync(CancellationToken ct)
    {
        while (true)
        {
            string? s = TakeHeadText();
            if (s != null)
            {
                RequestHead? head = Parse(s);
                if (head != null)
                {
                    return head;
                }

                // Parse returns null for text that holds only blank lines. For "\r\n\r\nGET ..."
                // the terminator is found at index 0, so the text is empty, four bytes are
                // consumed, and the search repeats.
                continue;
            }

            if (_len - _pos > MaxHeaderBytes)
            {
                throw new InvalidDataException("header too large");
            }

            if (!await FillAsync(ct).ConfigureAwait(false))
            {
                break;
            }
        }
        // A clean end of stream with nothing pending between requests yields null. Leftover
        // partial bytes mean the head was cut short.
        return _len == _pos ? null : throw new EndOfStreamException();
    }

    private string? TakeHeadText()
    {
        Span<byte> span = _buf.AsSpan(_pos, _len - _pos);
        int idx = span.IndexOf("\r\n\r\n"u8);
        if (idx < 0)
        {
            return null;
        }
        // Latin1 maps each byte to one char, so any bytes decode. _pos skips the CRLFCRLF, which
        // the text leaves out.
        string text = System.Text.Encoding.Latin1.GetString(span[..idx]);
        _pos += idx + 4;
        return text;
    }

    private string? TakeLine()
    {
        Span<byte> span = _buf.AsSpan(_pos, _len - _pos);
        int idx = span.IndexOf((byte)'\n');
        if (idx < 0)
        {
            return null;
        }
        // A bare LF also ends a line. A CR just before it is dropped from the text but consumed
        // along with the LF.
        int end = (idx > 0 && span[idx - 1] == (byte)'\r') ? idx - 1 : idx;
        string line = System.Text.Encoding.Latin1.GetString(span[..end]);
        _pos += idx + 1;
        return line;
    }

    private static RequestHead? Parse(string text)
    {
        string[] lines = text.Split("\r\n");
        int i = 0;
        while (i < lines.Length && lines[i].Length == 0)
        {
            i++;
        }

        if (i >= lines.Length)
        {
            return null;
        }

        // The line is split into at most three fields, so the version keeps any further spaces:
        // "GET / HTTP/1.1 x" gives "HTTP/1.1 x". A line with fewer than two fields is rejected.
        string[] start = lines[i].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (start.Length < 2)
        {
            throw new InvalidDataException("bad request line");
        }

        var headers = new List<KeyValuePair<string, string>>();
        for (i++; i < lines.Length; i++)
        {
            int c = lines[i].IndexOf(':');
            // Lines with no colon, or with the colon first, are skipped. Repeated header names are
            // all kept in arrival order.
            if (c > 0)
            {
                headers.Add(new KeyValuePair<string, string>(lines[i][..c].Trim(), lines[i][(c + 1)..].Trim()));
            }
        }

        return new RequestHead
        {
            Method = start[0].ToUpperInvariant(),
            Target = start[1],
            Version = start.Length > 2 ? start[2].ToUpperInvariant() : "HTTP/1.0",
            Headers = headers,
        };
    }

    private async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        while (true)
        {
            string? line = TakeLine();
            if (line != null)
            {
                return line;
            }
            if (_len - _pos > MaxHeaderBytes)
            {
                throw new InvalidDataException("line too long");
            }
            if (!await FillAsync(ct).ConfigureAwait(false))
            {
                throw new EndOfStreamException();
            }
        }
    }

    private async Task ReadExactAsync(Memory<byte> dst, CancellationToken ct)
    {
        while (dst.Length > 0)
        {
            int n = await ReadAsync(dst, ct).ConfigureAwait(false);
            if (n == 0)
            {
                throw new EndOfStreamException();
            }

            dst = dst[n..];
        }
    }

    public async Task<byte[]> ReadBodyAsync(RequestHead h, long max, CancellationToken ct)
    {
        // The chunked coding is checked before Content-Length, so a request carrying both is read
        // as chunked.
        if (h.HasToken("transfer-encoding", "chunked"))
        {
            using var ms = new MemoryStream();
            while (true)
            {
                string? line = await ReadLineAsync(ct).ConfigureAwait(false);
                int semi = line!.IndexOf(';');
                // The size is the hex text before any ';' extension, e.g. "1A;x=y" gives 26.
                long size = Convert.ToInt64((semi < 0 ? line : line[..semi]).Trim(), 16);
                if (size == 0)
                {
                    // trailers until blank line
                    while ((await ReadLineAsync(ct).ConfigureAwait(false))!.Length > 0)
                        ;
                    break;
                }
                // The running total is checked before each chunk is allocated: with max 100 and 80
                // bytes collected, a 0x15 chunk is rejected.
                if (ms.Length + size > max)
                {
                    throw new BodyTooLargeException();
                }

                byte[] chunk = new byte[size];
                await ReadExactAsync(chunk, ct).ConfigureAwait(false);
                ms.Write(chunk);
                await ReadLineAsync(ct).ConfigureAwait(false);
            }
            return ms.ToArray();
        }
        string? cl = h.Get("content-length");
        if (cl == null)
        {
            return Array.Empty<byte>();
        }

        if (!long.TryParse(cl, out long n) || n < 0)
        {
            throw new InvalidDataException("bad content-length");
        }

        if (n > max)
        {
            throw new BodyTooLargeException();
        }

        byte[] b = new byte[n];
        await ReadExactAsync(b, ct).ConfigureAwait(false);
        return b;
    }
}

/// <summary>
/// Thrown by ReadBodyAsync when a declared or accumulated body size would exceed the caller's
/// maximum.
/// </summary>
internal sealed class BodyTooLargeException : Exception
{
}
