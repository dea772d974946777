using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Hosting;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Broker;

/// <summary>The one account (--owner-sid) whose host may use this service.</summary>
public sealed record BrokerOwner(string Sid);

/// <summary>
/// Serves the owner's host on TunnelProtocol.PipePrefix + SID, one exchange at a time, and ticks the
/// supervisor (lease expiry, health checks, cleanup retries). The supervisor is disposed at stop.
/// </summary>
public sealed class TunnelPipeWorker(BrokerOwner owner,TunnelSupervisor supervisor) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var ticks=Task.Run(()=>TickAsync(stoppingToken),CancellationToken.None);
        var security=new PipeSecurity();
        // Inherited entries are dropped; remote callers are denied even when they are the owner.
        security.SetAccessRuleProtection(true,false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(owner.Sid),PipeAccessRights.ReadWrite|PipeAccessRights.Synchronize,AccessControlType.Allow));
        try
        {
            while(!stoppingToken.IsCancellationRequested)
            try
            {
                await using var pipe=NamedPipeServerStreamAcl.Create(TunnelProtocol.PipePrefix+owner.Sid,
                    PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,8192,8192,security);
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var exchange=CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Reading and answering get 10 s each; the operation itself runs on the service token.
                exchange.CancelAfter(TimeSpan.FromSeconds(10));
                TunnelReply reply;
                try
                {
                    string? clientSid=null;
                    pipe.RunAsClient(()=>clientSid=WindowsIdentity.GetCurrent().User?.Value);
                    reply=clientSid!=owner.Sid
                        ?new TunnelReply{Ok=false,BrokerVersion=Protocol.AppVersion,Code="IPC_ACCESS_DENIED"}
                        :await HandleAsync((await Framing.ReadAsync<TunnelRequest>(pipe,exchange.Token))!,stoppingToken);
                }
                catch(Exception) when(!stoppingToken.IsCancellationRequested)
                {
                    reply=new TunnelReply{Ok=false,BrokerVersion=Protocol.AppVersion,Code="IPC_REQUEST_FAILED"};
                }
                using var answer=CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                answer.CancelAfter(TimeSpan.FromSeconds(10));
                // A caller that has gone away only loses its reply.
                try{await Framing.WriteAsync(pipe,reply,answer.Token);}
                catch(Exception error) when(error is IOException or OperationCanceledException){}
            }
            // A pipe that cannot be made or a client that connects and drops loses only its own pass.
            catch(Exception) when(!stoppingToken.IsCancellationRequested){}
        }
        catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){}
        finally{await ticks;}
    }

    /// <summary>
    /// One request: the RequestId must be a GUID ("N") and is echoed, the version must be 7, and a
    /// refusal is Ok=false with the ClientFault code.
    /// </summary>
    internal async Task<TunnelReply> HandleAsync(TunnelRequest request,CancellationToken serviceToken)
    {
        var reply=new TunnelReply{BrokerVersion=Protocol.AppVersion};
        try
        {
            if(!Guid.TryParseExact(request.RequestId,"N",out _))throw new ClientFault("IPC_REQUEST_INVALID","Некорректный requestId.");
            reply.RequestId=request.RequestId;
            if(request.ProtocolVersion!=TunnelProtocol.Version)throw new ClientFault("IPC_VERSION_MISMATCH","Версии приложения и сетевой службы несовместимы.");
            reply.Status=request.Operation switch
            {
                "status"=>await supervisor.StatusAsync(),
                // The start runs on the service token, so it outlives this exchange.
                "start"=>await supervisor.StartAsync(Parse(request.ConnectionUri),serviceToken,request.EnableSystemProxy,request.UseTun,request.NetworkSettings),
                "pulse"=>await supervisor.PulseAsync(request.LeaseId??""),
                "stop"=>await supervisor.StopAsync(request.LeaseId,request.StopReason??"DISCONNECTED"),
                _=>throw new ClientFault("IPC_OPERATION_UNKNOWN","Неизвестная операция сетевой службы.")
            };
            reply.Ok=true;
        }
        catch(ClientFault fault)
        {
            reply.Ok=false;
            reply.Code=fault.Code;
        }
        return reply;
    }

    private static Node Parse(string? connectionUri)
    {
        var source=Encoding.UTF8.GetBytes(connectionUri??"");
        try
        {
            return SubscriptionParser.Parse(source).Nodes is [var node]?node
                :throw new ClientFault("TUNNEL_NODE_UNSUPPORTED","Нужен ровно один сервер.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
        }
    }

    /// <summary>Every 2 s; one failed tick does not end the loop.</summary>
    private async Task TickAsync(CancellationToken stoppingToken)
    {
        using var periodic=new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while(await periodic.WaitForNextTickAsync(stoppingToken))
            {
                try{await supervisor.TickAsync(stoppingToken);}
                catch(Exception) when(!stoppingToken.IsCancellationRequested){}
            }
        }
        catch(OperationCanceledException){}
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try{await base.StopAsync(cancellationToken);}
        finally{await supervisor.DisposeAsync();}
    }
}
