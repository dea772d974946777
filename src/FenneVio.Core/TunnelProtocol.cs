/*
 * Fixed names and a version number shared by code that connects to the tunnel service.
 */
namespace FenneVio.Core;

public static class TunnelProtocol
{
    public const int Version = 7;
    public const string ServiceName = "FenneVioTunnel";
    public const string PipePrefix = "SELTENIA.VPN.Tunnel.v7.";
    public const string InterfaceName = "FENNEVIO-v3";
}
