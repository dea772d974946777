using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>Lifecycle boundary for one real local tunnel subprocess.</summary>
public interface ITunnelRuntime
{
    /// <summary>
    /// Without an explicit choice the tunnel starts in TUN mode.
    /// </summary>
    Task StartAsync(
        Node node,
        CancellationToken token,
        bool enableSystemProxy = false,
        bool useTun = true);

    Task StopAsync();

    Task<bool> HealthyAsync(CancellationToken token);

    /// <summary>
    /// Starts with the resolved network settings; by default the settings
    /// are not used and the plain start is called.
    /// </summary>
    Task StartConfiguredAsync(
        Node node,
        CancellationToken token,
        bool enableSystemProxy,
        bool useTun,
        NetworkSettings settings) =>
        StartAsync(node, token, enableSystemProxy, useTun);

    /// <summary>The owned local proxy port when this runtime uses System Proxy only.</summary>
    int? SystemProxyPort => null;

    /// <summary>Whether cleanup is still merely scheduled or executing.</summary>
    string CleanupCode => "NOT_REQUIRED";

    /// <summary>True while the release of network settings still needs to be confirmed.</summary>
    bool AwaitingNetworkRelease => false;

    /// <summary>Current broker-authored lifecycle; null is unknown when a broker is disconnected.</summary>
    TunnelLifecycleView? Lifecycle => null;

    /// <summary>
    /// By default the release is never confirmed, so a caller waiting on it keeps waiting until an
    /// implementation overrides this.
    /// </summary>
    Task<bool> VerifyReleasedAsync(CancellationToken token) => Task.FromResult(false);

    /// <summary>
    /// By default reconciling performs only the verification and takes no corrective action.
    /// </summary>
    Task<bool> ReconcileReleasedAsync(CancellationToken token) => VerifyReleasedAsync(token);
}
