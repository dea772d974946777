/*
 * Frames each IPC message as a 4-byte little-endian body length followed by JSON serialized with
 * Protocol.Json. Both directions cap the body at Protocol.MaxMessageBytes and zero the body buffer
 * in a finally block. ReadAsync also throws IPC_SIZE when the caller's limit lies outside
 * 1..MaxMessageBytes.
 */
using System.Buffers.Binary; using System.Security.Cryptography;
namespace FenneVio.Contracts; public static class Framing{public static async Task<T?> ReadAsync<T>(Stream stream,CancellationToken token,int maximumBytes=Protocol.MaxMessageBytes){var prefix=new byte[4];await stream.ReadExactlyAsync(prefix,token);var n=BinaryPrimitives.ReadInt32LittleEndian(prefix);if(maximumBytes<=0||maximumBytes>Protocol.MaxMessageBytes||n<=0||n>maximumBytes)throw new InvalidDataException("IPC_SIZE");var body=new byte[n];try{await stream.ReadExactlyAsync(body,token);using var document=System.Text.Json.JsonDocument.Parse(body,new(){MaxDepth=16});if(document.RootElement.ValueKind is not System.Text.Json.JsonValueKind.Object)throw new InvalidDataException("IPC_JSON");
// Only top-level property names are checked for duplicates, using ordinal comparison, and nested
// objects are not walked. This check and the depth-16 parse both run before the body is
// deserialized to T.
var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in document.RootElement.EnumerateObject())if(!names.Add(property.Name))throw new InvalidDataException("IPC_DUPLICATE");return System.Text.Json.JsonSerializer.Deserialize<T>(body,Protocol.Json)??throw new InvalidDataException("IPC_JSON");}finally{CryptographicOperations.ZeroMemory(body);}}
/// <summary>
/// The size check runs after serialization, so an oversized value throws IPC_SIZE before any byte
/// reaches the stream.
/// </summary>
public static async Task WriteAsync<T>(Stream stream,T value,CancellationToken token){var body=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value,Protocol.Json);try{if(body.Length>Protocol.MaxMessageBytes)throw new InvalidDataException("IPC_SIZE");var prefix=new byte[4];BinaryPrimitives.WriteInt32LittleEndian(prefix,body.Length);await stream.WriteAsync(prefix,token);await stream.WriteAsync(body,token);await stream.FlushAsync(token);}finally{CryptographicOperations.ZeroMemory(body);}}}
