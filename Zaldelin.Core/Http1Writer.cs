/*
 * Writes HTTP/1.1 responses to a client stream. Short text replies get a fixed Content-Length.
 * Relayed upstream responses have their headers filtered, and their body is copied using either
 * the upstream length or chunked framing. WriteResponseAsync flushes after the head and after each
 * body read, and returns whether the connection may stay open.
 */
using System.Text;

namespace Zaldelin.Core;

internal static class Http1Writer
{
    /// <summary>
    /// Unlisted codes fall back by class: 418 gives "Client Error", and any unlisted code below
    /// 300, such as 103, gives "OK".
    /// </summary>
    public static string Reason(int status) => status switch
    {
        100 => "Continue",
        101 => "Switching Protocols",
        200 => "OK",
        201 => "Created",
        202 => "Accepted",
        204 => "No Content",
        206 => "Partial Content",
        301 => "Moved Permanently",
        302 => "Found",
        303 => "See Other",
        304 => "Not Modified",
        307 => "Temporary Redirect",
        308 => "Permanent Redirect",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        408 => "Request Timeout",
        409 => "Conflict",
        413 => "Payload Too Large",
        421 => "Misdirected Request",
        422 => "Unprocessable Entity",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        504 => "Gateway Timeout",
        _ => status >= 500 ? "Server Error" : status >= 400 ? "Client Error" : status >= 300 ? "Redirect" : "OK",
    };

    public static async Task WriteSimpleAsync(Stream s, int status, string body, string contentType, bool keepAlive,
        CancellationToken ct, bool headOnly = false)
    {
        byte[] b = Encoding.UTF8.GetBytes(body);
        // Content-Length counts UTF-8 bytes, not chars. With headOnly the length is still sent,
        // but the body is not.
        string head = $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: {contentType}\r\nContent-Length: {b.Length}\r\n"
                      + (keepAlive ? "" : "Connection: close\r\n") + "\r\n";
        await s.WriteAsync(Encoding.Latin1.GetBytes(head), ct).ConfigureAwait(false);
        if (!headOnly)
        {
            await s.WriteAsync(b, ct).ConfigureAwait(false);
        }

        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<bool> WriteResponseAsync(Stream s, string method, UpstreamResponse resp,
        bool keepAlive, CancellationToken ct)
    {
        var sb = new StringBuilder();
        long? declared = null;
        foreach (KeyValuePair<string, string> kv in resp.Headers)
        {
            string name = kv.Key, val = kv.Value;
            if (HeaderRules.HopByHop.Contains(name))
            {
                continue;
            }

            if (name.Equals("content-length", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first Content-Length that parses as a long is forwarded. Later or
                // unparsable ones are dropped.
                if (declared != null || !long.TryParse(val, out long v))
                {
                    continue;
                }

                declared = v;
            }
            // CR and LF in values become spaces, so no value can start another header line.
            sb.Append(name).Append(": ").Append(val.Replace('\r', ' ').Replace('\n', ' ')).Append("\r\n");
        }
        // HEAD, 204, 304 and 1xx responses carry no body, and resp.Body is then never read.
        bool noBody = method == "HEAD" || resp.Status == 204 || resp.Status == 304
                      || (resp.Status >= 100 && resp.Status < 200);
        // Without a usable upstream length, the body is sent chunked.
        bool chunked = !noBody && declared == null;
        if (chunked)
            sb.Append("Transfer-Encoding: chunked\r\n");
        if (!keepAlive)
            sb.Append("Connection: close\r\n");
        string head = $"HTTP/1.1 {resp.Status} {Reason(resp.Status)}\r\n{sb}\r\n";
        await s.WriteAsync(Encoding.Latin1.GetBytes(head), ct).ConfigureAwait(false);
        // The head is flushed on its own, so the client gets the status before any body data.
        await s.FlushAsync(ct).ConfigureAwait(false);

        if (noBody)
        {
            return keepAlive;
        }

        byte[] buf = new byte[16 * 1024];
        // frame buffer reused across chunks
        byte[] frame = new byte[buf.Length + 32];
        long total = 0;
        while (true)
        {
            int n = await resp.Body.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }

            total += n;
            if (chunked)
            {
                byte[] pre = Encoding.ASCII.GetBytes(n.ToString("X") + "\r\n");
                pre.CopyTo(frame, 0);
                Buffer.BlockCopy(buf, 0, frame, pre.Length, n);
                frame[pre.Length + n] = (byte)'\r';
                frame[pre.Length + n + 1] = (byte)'\n';
                await s.WriteAsync(frame.AsMemory(0, pre.Length + n + 2), ct).ConfigureAwait(false);
            }
            else
            {
                await s.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            }

            // flush per chunk so SSE tokens reach the client immediately
            await s.FlushAsync(ct).ConfigureAwait(false);
        }
        if (chunked)
        {
            // A zero-size chunk with an empty trailer ends the chunked body.
            await s.WriteAsync("0\r\n\r\n"u8.ToArray(), ct).ConfigureAwait(false);
            await s.FlushAsync(ct).ConfigureAwait(false);
        }
        else if (declared != null && declared != total)
        {
            return false; // short body upstream — drop connection
        }

        return keepAlive;
    }
}
