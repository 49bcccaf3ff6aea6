/*
 * Sends one request to the local service over a named pipe and returns its reply, turning
 * transport failures into a failed ServiceResponse rather than an exception. Each call connects
 * within two seconds, writes the serialized request as one newline-terminated line, then reads one
 * line back within ten seconds and deserializes it.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using Zaldelin.App.Logic;
using Zaldelin.Core;

namespace Zaldelin.App.Services;

/// <summary>
/// The IPC seam: each call opens the service pipe, sends one envelope and reads one back.
/// One request, one connection, by design.
/// </summary>
public sealed class PipeServiceClient : IServiceClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    public async Task<ServiceResponse> SendAsync(ServiceRequest request, CancellationToken ct = default)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(
                ".", "zaldelin", PipeDirection.InOut, PipeOptions.Asynchronous);

            try
            {
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connect.CancelAfter(ConnectTimeout);
                // The filter below separates the timeout from the caller's own cancellation: only
                // the timeout becomes a failed response, while the caller's cancellation
                // propagates as an exception.
                await pipe.ConnectAsync(connect.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new ServiceResponse(false, "The Zaldelin service did not respond.", null, null, null, null, null);
            }

            var utf8 = new UTF8Encoding(false);
            // AutoFlush sends the line as soon as it is written, and UTF8Encoding(false) writes no
            // byte-order mark ahead of the request.
            await using var writer = new StreamWriter(pipe, utf8, 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            using var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);

            await writer.WriteLineAsync(ServiceProtocol.Serialize(request));

            using var reply = CancellationTokenSource.CreateLinkedTokenSource(ct);
            reply.CancelAfter(ReplyTimeout);

            string? line;
            try
            {
                line = await reader.ReadLineAsync(reply.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new ServiceResponse(false, "The Zaldelin service did not respond.", null, null, null, null, null);
            }

            // A null line means the service closed the pipe before replying; a line that fails to
            // deserialize yields null and is reported as unreadable.
            return line is null
                ? new ServiceResponse(false, "The Zaldelin service closed the connection.", null, null, null, null, null)
                : ServiceProtocol.DeserializeResponse(line)
                    ?? new ServiceResponse(false, "The Zaldelin service sent an unreadable reply.", null, null, null, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            return new ServiceResponse(false, "The Zaldelin service is not running.", null, null, null, null, null);
        }
    }
}
