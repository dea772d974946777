/*
 * Shared constants and JSON serializer settings for both ends of the pipe.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace FenneVio.Contracts;

/// <summary>Protocol constants and JSON options shared by UI and service.</summary>
public static class Protocol
{
    public const int Version = 17;
    public const string AppVersion = "0.6.54";
    public const string PipeName = "SELTENIA.VPN.Client.v17";
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024 * 1024;
    public static bool IsSafeProfile => false;

    /// <summary>
    /// The Web defaults use camelCase names. Nesting deeper than 16 levels fails, and unknown
    /// properties throw JsonException.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
}
