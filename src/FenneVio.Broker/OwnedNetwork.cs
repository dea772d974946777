using FenneVio.Core;

namespace FenneVio.Broker;

/// <summary>
/// Outcome of one guarded removal of the owned adapter. A class record, so it is read and written
/// with Volatile across threads.
/// </summary>
public sealed record AdapterRemovalResult(bool Accepted,string Stage,int Win32Error);

/// <summary>
/// The network one TUN start owns: the adapter with that start's random name, and the identities
/// (id and indices) it was seen with, so a leftover can be recognised after the engine is gone.
/// </summary>
public sealed class OwnedNetworkLease(string interfaceName)
{
    private readonly object gate=new();
    private readonly List<InterfaceState> seen=[];

    /// <summary>NOT_INSPECTED until the first release check, then what that check found.</summary>
    public string AdapterPublication { get; private set; }="NOT_INSPECTED";

    public void Observe(InterfaceState[] interfaces)
    {
        lock(gate)
            foreach(var item in interfaces.Where(i=>i.Name==interfaceName))
                if(!seen.Any(s=>s.Id==item.Id&&s.V4Index==item.V4Index&&s.V6Index==item.V6Index))seen.Add(item);
    }

    /// <summary>
    /// Only the adapter with the leased name may be removed, and once an identity was observed, only
    /// an adapter with that id.
    /// </summary>
    public bool CanRecover(InterfaceState item)
    {
        lock(gate)return item.Name==interfaceName&&(seen.Count==0||seen.Any(s=>s.Id==item.Id));
    }

    /// <summary>
    /// RELEASED when the leased adapter no longer counts (down, no addresses, not IP-bound) and no
    /// route uses its indices, the tunnel next hops or the tunnel prefixes.
    /// </summary>
    public string ReleaseCode(NetworkSnapshot snapshot)
    {
        lock(gate)
        {
            var adapters=snapshot.Interfaces.Where(i=>i.Name==interfaceName||seen.Any(s=>s.Id==i.Id)).ToArray();
            AdapterPublication=adapters.Length==0?"ABSENT":adapters.Any(i=>i.IpBound)?"IP_INTERFACE_PRESENT":"UNBOUND_PLACEHOLDER";
            if(adapters.Any(NetworkMaintenance.Relevant))return "OWN_ADAPTER_REMAINS";
            InterfaceState[] owned=[.. seen,.. adapters];
            return snapshot.Routes.Any(r=>NetworkMaintenance.TunnelRoute(r,owned))?"OWN_ROUTES_REMAIN":"RELEASED";
        }
    }
}

public static class OwnedNetworkRelease
{
    /// <summary>
    /// The loop of NetworkMaintenance.WaitClearAsync for one lease: up to 40 looks 100 ms apart,
    /// returning at the first RELEASED, else the last code. NETWORK_INTERFACE_CHANGED is retried
    /// except on the last attempt.
    /// </summary>
    public static async Task<string> WaitAsync(OwnedNetworkLease lease,Func<InterfaceState[]> interfaces,
        Func<CancellationToken,Task<NetworkSnapshot>> capture,CancellationToken token)
    {
        const int maxAttempts=40;
        var code="PENDING";
        for(var attempt=0;attempt<maxAttempts;attempt++)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // The adapter is observed before each capture, so its identity is known to the
                // release check even when the engine never reported it.
                lease.Observe(interfaces());
                code=lease.ReleaseCode(await capture(token));
                if(code=="RELEASED")return code;
            }
            catch(ClientFault fault) when(attempt+1<maxAttempts&&fault.Code=="NETWORK_INTERFACE_CHANGED")
            {
            }
            if(attempt+1<maxAttempts)await Task.Delay(100,token);
        }
        return code;
    }
}

/// <summary>
/// At most three guarded removals per start (limit null). A removal runs on its own task; when the
/// caller's token ends first it stays pending, and ObservePendingAsync collects its result later.
/// </summary>
public sealed class OwnedAdapterRecoveryLoop(int? limit)
{
    private readonly int limit=limit??3;
    private Task<bool>? pending;

    public int Attempts { get; private set; }
    public string Result { get; private set; }="NOT_ATTEMPTED";
    public bool HasPending=>pending is {IsCompleted:false};

    public async Task TryAsync(Func<Task<bool>> remove,CancellationToken token)
    {
        if(HasPending||Attempts>=limit)return;
        Attempts++;
        Result="RUNNING";
        pending=remove();
        await ObservePendingAsync(token);
    }

    public async Task ObservePendingAsync(CancellationToken token)
    {
        if(pending is not {} task)return;
        try{Result=await task.WaitAsync(token)?"REMOVE_ACCEPTED":"REMOVE_NOT_CONFIRMED";}
        // The caller's token ended first: the removal keeps running and stays pending.
        catch(OperationCanceledException) when(!task.IsCompleted){throw;}
        catch(Exception){Result="REMOVE_FAILED";}
        pending=null;
    }
}
