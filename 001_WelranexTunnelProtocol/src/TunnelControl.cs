using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Welranex.Tunnel.Protocol;

public enum TunnelRole
{
    Mobile,
    Sbc,
    Bridge,
}

/// <summary>
/// Explicit values keep each member's number fixed if members are reordered.
/// </summary>
public enum MediaAead
{
    AesGcm = 0,
    ChaCha20Poly1305 = 1,
}

/// <summary>
/// Serializes control messages with TunnelJsonContext's policy. Reading goes through the reflection
/// resolver so that members the JSON leaves out keep their initializers.
/// </summary>
public static class TunnelControl
{
    private static readonly JsonSerializerOptions Options = new(TunnelJsonContext.Default.Options)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    public static byte[] Serialize<T>(T message) where T : class
        => JsonSerializer.SerializeToUtf8Bytes(message, Options);

    /// <summary>Null for malformed JSON or a missing required member.</summary>
    public static T? Deserialize<T>(ReadOnlySpan<byte> json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>The role's wire form is its lower-case name, whatever the serializer options.</summary>
public sealed class TunnelRoleJsonConverter : JsonConverter<TunnelRole>
{
    public override TunnelRole Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String ? reader.GetString() switch
        {
            "mobile" => TunnelRole.Mobile,
            "sbc" => TunnelRole.Sbc,
            "bridge" => TunnelRole.Bridge,
            var other => throw new JsonException($"Unknown tunnel role '{other}'."),
        } : throw new JsonException("Tunnel role must be a string.");

    public override void Write(Utf8JsonWriter writer, TunnelRole value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString().ToLowerInvariant());
}
