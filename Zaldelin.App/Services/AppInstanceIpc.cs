using System.IO;
using System.IO.Pipes;
using System.Text;
using Zaldelin.App.Logic;

namespace Zaldelin.App.Services;

/// <summary>The single-instance pipe: a second <c>show</c> launch finds the first instance here.</summary>
public static class AppInstanceIpc
{
    /// <summary>The one message the channel carries.</summary>
    public const string ShowMessage = "show";

    /// <summary>
    /// The pipe name carries the Windows session id, so users in different sessions on one machine
    /// each get their own single-instance channel.
    /// </summary>
    private static string PipeName => AppLinkRouter.PipeName(System.Diagnostics.Process.GetCurrentProcess().SessionId);

    /// <summary>
    /// Caps one read at 8 KiB; only the first line of that block is ever delivered.
    /// </summary>
    private const int MaxMessage = 8 * 1024;

    /// <summary>Deliver a message to the running instance. False when there is none to hear it.</summary>
    public static async Task<bool> SendAsync(string message, TimeSpan timeout)
    {
        // Connect attempts and retry delays all share this one deadline, so the total wait stays
        // near the timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                // At least 1 ms, so a deadline that has just passed still makes one short attempt
                // instead of passing zero or a negative value.
                var remaining = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
                await pipe.ConnectAsync(remaining);

                // The newline ends the message, which the listener splits on.
                var bytes = Encoding.UTF8.GetBytes(message + "\n");
                await pipe.WriteAsync(bytes);
                await pipe.FlushAsync();
                return true;
            }
            catch
            {
                // Still starting up: try again until it is listening.
                await Task.Delay(100);
            }
        }
        return false;
    }

    /// <summary>Read messages until cancelled, handing back a whole line at a time.</summary>
    public static async Task ListenAsync(Action<string> onMessage, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One instance at a time, limited to the current user; a new server is created for
                // each connection after the previous one is disposed.
                await using var server = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);

                using var reader = new StreamReader(server, Encoding.UTF8);
                var buffer = new char[MaxMessage];
                var read = await reader.ReadBlockAsync(buffer, 0, MaxMessage);

                // Only the first line counts; blank or whitespace-only messages are dropped.
                var first = new string(buffer, 0, read).Split('\n')[0].Trim();
                if (first.Length > 0)
                {
                    onMessage(first);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(250), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
