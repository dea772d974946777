/*
 * Immutable positional records that carry tunnel lifecycle, network profile and site check results
 * as plain values with value equality; optional parameters let callers give only the leading
 * fields.
 */
namespace FenneVio.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// A view built from only the first three arguments reads as nothing attempted: string fields
/// default to markers such as "NOT_ATTEMPTED" and Win32 error fields to 0.
/// </summary>
public sealed record TunnelLifecycleView(string SingBoxStop, string XrayStop, bool AdapterRecoveryAttempted, int AdapterRecoveryAttempts = 0, string AdapterRecoveryResult = "NOT_ATTEMPTED", string? LastReleaseBlock = null, string AdapterRemovalStage = "NOT_ATTEMPTED", int AdapterRemovalWin32Error = 0, string AdapterCloseWait = "NOT_REQUESTED", string AdapterPublication = "NOT_INSPECTED", string StartFailureCore = "none", string StartFailureStage = "NOT_FAILED", string ZapretCompatibilityState = "NOT_REQUESTED", string EffectiveTunStack = "none", int StartFailureWin32Error = 0);
/// <summary>
/// Omitted settings fall back to "legacy" IP mode, "auto" compatibility mode and
/// "proxy_get"/"keep_alive" ping testing.
/// </summary>
public sealed record NetworkProfileView(int Mtu, string Stack, string DnsProvider, string DefaultAction, int RuleCount, string IpMode = "legacy", bool ZapretCompatibility = false, string ZapretCompatibilityMode = "auto", string PingTestMethod = "proxy_get", string PingProxyMode = "keep_alive");
/// <summary>
/// HttpStatus alone is nullable, so a result can hold no status code.
/// </summary>
public sealed record SiteCheckView(string Site, string Result, int? HttpStatus, int ElapsedMs, string AddressFamily = "auto", int SampleBytes = 0);
