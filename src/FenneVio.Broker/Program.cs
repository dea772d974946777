/*
 * Runs as a Windows service broker or as one of two command-line checks. --validate-assets prints
 * a JSON result. --inspect-cleanup turns a network-state capture into exit code 0 or 1. Service
 * mode requires SYSTEM, the service control manager and an owner SID, and verifies the
 * installation before starting the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using System.Security.Principal;
using FenneVio.Broker;
using FenneVio.Core;
if (args.Length==1 && args[0]=="--validate-assets")
{
    try
    {
        EngineAssets.RequireProtectedInstallation(AppContext.BaseDirectory);
        Console.WriteLine("{\"ok\":true,\"code\":\"ASSETS_VERIFIED\"}");
        return 0;
    }
    catch(ClientFault ex)
    {
        // A ClientFault writes only its code; any other exception maps to ASSET_CHECK_FAILED.
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new{ok=false,code=ex.Code}));
        return 1;
    }
    catch
    {
        Console.WriteLine("{\"ok\":false,\"code\":\"ASSET_CHECK_FAILED\"}");
        return 1;
    }
}
if(args.Length==1&&args[0]=="--inspect-cleanup")
{
    try
    {
    EngineAssets.RequireProtectedInstallation(AppContext.BaseDirectory);
    using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
    // Exits 0 only if the capture finishes within 15 seconds and RecoveryClear accepts it. Any
    // exception gives 1.
    return NetworkGuard.RecoveryClear(await NetworkGuard.CaptureAsync(timeout.Token))?0:1;
    }
    catch
    {
    return 1;
    }
}
// Exit code 2 means the arguments are wrong or the process is not running as SYSTEM under the
// service control manager.
if(args.Length!=3||args[0]!="--service"||args[1]!="--owner-sid"||
   !WindowsIdentity.GetCurrent().IsSystem||!WindowsServiceHelpers.IsWindowsService())
{
    return 2;
}
try
{
    var owner=new SecurityIdentifier(args[2]);
    // Exit code 3 means the SID is not an account SID or is LocalSystem.
    if(!owner.IsAccountSid()||owner.IsWellKnown(WellKnownSidType.LocalSystemSid))
    {
        return 3;
    }
    EngineAssets.RequireProtectedInstallation(AppContext.BaseDirectory);
    // DisableDefaults and empty Args keep the host from loading default configuration sources or
    // command-line settings.
    var builder=Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
    {
        Args=[],
        DisableDefaults=true,
        ContentRootPath=AppContext.BaseDirectory
    });
    builder.Logging.ClearProviders();
    builder.Services.AddWindowsService(options=>options.ServiceName=TunnelProtocol.ServiceName);
    builder.Logging.ClearProviders();
    builder.Services.Configure<HostOptions>(options=>options.ShutdownTimeout=TimeSpan.FromSeconds(40));
    var root=AppContext.BaseDirectory;
    builder.Services.AddSingleton(new BrokerOwner(owner.Value));
    builder.Services.AddSingleton(new TunnelSupervisor(new WindowsTunnelRuntime(root)));
    builder.Services.AddHostedService<TunnelPipeWorker>();
    using var host=builder.Build();
    await host.RunAsync();
    return 0;
}
catch
{
    // Exit code 4 covers an unparsable SID, failed asset checks, and errors raised while building
    // or running the host.
    return 4;
}
