/*
 * Holds the compiled sing-box configuration and an optional Xray one, each tagged with its
 * compiler version; disposing the holder disposes both.
 */
namespace FenneVio.Core;

public sealed class TunnelConfigurations : IDisposable
{
    public CompiledOutbound SingBox { get; }
    public CompiledOutbound? Xray { get; }
    internal TunnelConfigurations(byte[] singBox, byte[]? xray) { SingBox = new CompiledOutbound("sing-box", CoreConfigCompiler.SingBoxVersion, singBox); Xray = xray is null ? null : new CompiledOutbound("xray", CoreConfigCompiler.XrayVersion, xray); }
    public void Dispose() { SingBox.Dispose(); Xray?.Dispose(); }
    public override string ToString() => "Tunnel configurations [redacted]";
}
