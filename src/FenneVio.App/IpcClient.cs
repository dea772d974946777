using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FenneVio.Contracts;

namespace FenneVio.App;

/// <summary>
/// The app's client of the user host pipe: one request and one reply per connection, accepted only
/// from the host process this app started.
/// </summary>
internal static class IpcClient
{
    internal static async Task<Reply> SendAsync(Request request, CancellationToken token, int hostPid, string? pipeName = null)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName ?? Protocol.PipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        // A missing server ends with TimeoutException after 3 seconds; the host's own exchange
        // limit is 35 seconds, so the reply or its refusal arrives within 40.
        await pipe.ConnectAsync(3000, token);
        using var exchange = CancellationTokenSource.CreateLinkedTokenSource(token);
        exchange.CancelAfter(TimeSpan.FromSeconds(40));
        // Another process that took the pipe name first never receives the request.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid) || serverPid != hostPid)
            throw new IOException("IPC_SERVER_NOT_HOST", new UnauthorizedAccessException());
        return await ExchangeAsync(pipe, request, exchange.Token);
    }

    /// <summary>
    /// One framed request and its reply. Every failure is an IOException, the transport failure the
    /// callers handle.
    /// </summary>
    internal static async Task<Reply> ExchangeAsync(Stream pipe, Request request, CancellationToken token)
    {
        await Framing.WriteAsync(pipe, request, token);
        Reply? reply;
        try { reply = await Framing.ReadAsync<Reply>(pipe, token, Protocol.MaxMessageBytes); }
        catch (InvalidDataException exception) { throw new IOException(exception.Message, exception); }
        catch (System.Text.Json.JsonException exception) { throw new IOException("IPC_JSON", exception); }
        if (reply is null) throw new IOException("IPC_JSON");
        // A refusal before the host validated the id carries an empty RequestId; any other id, or
        // another protocol version, is not an answer to this request.
        if (reply.ProtocolVersion != Protocol.Version)
            throw new IOException("IPC_VERSION_MISMATCH");
        if (reply.RequestId != request.RequestId && !(reply is { Ok: false, RequestId: "" }))
            throw new IOException("IPC_REPLY_MISMATCH");
        return reply;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out int serverProcessId);
}
