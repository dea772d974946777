using System.Security.Cryptography;

namespace FenneVio.Core;

/// <summary>
/// An engine config for one core and version. It carries credentials, so Dispose zeroes it; disposing
/// again does nothing more.
/// </summary>
public sealed class CompiledOutbound(string core, string version, byte[] content) : IDisposable
{
    public string Core { get; } = core;
    public string Version { get; } = version;
    public ReadOnlyMemory<byte> Content => content;
    public void Dispose() => CryptographicOperations.ZeroMemory(content);
}
