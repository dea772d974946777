/*
 * Checks that HTTPS requests succeed by fetching fixed endpoints that answer 204, usually through
 * a local SOCKS5 proxy built by AuthenticatedLoopbackHandler. CheckAnyAsync tries each entry of
 * Targets in order, and CheckTargetAsync turns any failure into a ClientFault. The tun flag only
 * chooses the TUN_PROBE_ or REMOTE_PROBE_ code prefix. Only codes and fixed messages leave these
 * methods, never exception text.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using FenneVio.Core;

namespace FenneVio.Broker;
public static class ConnectionProbe
{
    /// <summary>
    /// Rejects ports below 1024, empty passwords and passwords over 255 UTF-8 bytes, which is the
    /// limit of the one-byte length field in SOCKS5 username/password authentication. Redirects are
    /// not followed, so a 3xx response fails the 204 check.
    /// </summary>
    public static HttpClientHandler AuthenticatedLoopbackHandler(int port,string password)=>
        port is<1024 or>65535||string.IsNullOrEmpty(password)||Encoding.UTF8.GetByteCount(password)>255
            ?throw new ClientFault("PROXY_PORT_INVALID","Некорректные параметры локальной проверки.")
            :new HttpClientHandler
            {
                UseProxy=true,
                Proxy=new WebProxy("socks5://127.0.0.1:"+port)
                {
                    Credentials=new NetworkCredential("seltenia",password)
                },
                AllowAutoRedirect=false
            };

    public static Task CheckAsync(HttpClient client,bool tun,CancellationToken token)=>
        CheckAnyAsync(client,tun,token);

    public static IReadOnlyList<Uri> Targets{get;}=[
        new("https://www.gstatic.com/generate_204"),
        new("https://cp.cloudflare.com/generate_204")];

    /// <summary>
    /// Returns the first target that answers 204. A ClientFault or per-target timeout moves on to
    /// the next target; cancellation of token itself propagates. If both fail, the second target's
    /// fault is thrown.
    /// </summary>
    public static async Task<Uri> CheckAnyAsync(HttpClient client,bool tun,CancellationToken token)
    {
        ClientFault? lastFault=null;
        foreach(var target in Targets)
        {
            token.ThrowIfCancellationRequested();
            // The linked source gives each target its own 6-second limit while still honouring the
            // caller's token.
            using var attempt=CancellationTokenSource.CreateLinkedTokenSource(token);
            attempt.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                await CheckTargetAsync(client,target,tun,attempt.Token);
                return target;
            }
            catch(ClientFault fault){lastFault=fault;}
            catch(OperationCanceledException) when(!token.IsCancellationRequested)
            {
                // Reached only when the 6-second attempt expired and the caller did not cancel, so
                // a slow first target still lets the second one run.
                lastFault=new ClientFault((tun?"TUN_PROBE_":"REMOTE_PROBE_")+"TIMEOUT",
                    "Встроенная HTTPS-проверка не уложилась в лимит времени.");
            }
        }
        throw lastFault!;
    }

    public static async Task CheckTargetAsync(
        HttpClient client,
        Uri target,
        bool tun,
        CancellationToken token)
    {
        // Restricts probing to the listed endpoints, so callers cannot use the proxy to reach
        // arbitrary URIs.
        if(!Targets.Contains(target))
        {
            throw new ClientFault("PROBE_TARGET_INVALID","Неизвестная цель встроенной проверки.");
        }
        var prefix=tun?"TUN_PROBE_":"REMOTE_PROBE_";
        ClientFault Fault(string suffix)=>new(prefix+suffix,
            "HTTPS-проверка подключения не прошла. Секреты и raw ошибки не экспортируются.");
        try
        {
            // ResponseHeadersRead completes once the status line and headers arrive, without
            // buffering any body.
            using var response=await client.GetAsync(target,HttpCompletionOption.ResponseHeadersRead,token);
            if(response.StatusCode!=HttpStatusCode.NoContent)
            {
                // With tun true, a 407 from the proxy becomes TUN_PROBE_PROXY_AUTH_FAILED, and a
                // 200 becomes TUN_PROBE_HTTP_STATUS.
                throw Fault(response.StatusCode==HttpStatusCode.ProxyAuthenticationRequired
                    ?"PROXY_AUTH_FAILED":"HTTP_STATUS");
            }
        }
        catch(HttpRequestException exception)
        {
            throw Fault(exception.HttpRequestError switch
            {
                HttpRequestError.SecureConnectionError=>"TLS_FAILED",
                HttpRequestError.NameResolutionError=>"DNS_FAILED",
                HttpRequestError.ProxyTunnelError=>"PROXY_TUNNEL_FAILED",
                HttpRequestError.ConnectionError=>"TRANSPORT_FAILED",
                HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse
                    or HttpRequestError.ResponseEnded=>"PROTOCOL_FAILED",
                _=>"FAILED"
            });
        }
        catch(OperationCanceledException) when(!token.IsCancellationRequested)
        {
            // Covers cancellation not caused by token, such as HttpClient.Timeout. When token's
            // own timer fires, the exception passes to CheckAnyAsync, which reports the same
            // TIMEOUT code.
            throw Fault("TIMEOUT");
        }
    }
}
