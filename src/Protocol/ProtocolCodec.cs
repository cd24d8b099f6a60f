using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConnectCompanion.Core.Protocol;

/// <summary>메시지 ↔ JSON 한 줄(UTF-8, camelCase, null 값은 생략, 모르는 속성은 무시).</summary>
public static class ProtocolCodec
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // "type"이 맨 앞이 아니어도 읽습니다.
        AllowOutOfOrderMetadataProperties = true
    };

    public static string SerializeMessage(Message message) => JsonSerializer.Serialize(message, Options);

    /// <summary>JSON이 아니거나 type이 없거나 모르는 type이거나 필드 형식이 틀린 줄은 null(예외 없음).</summary>
    public static Message? DeserializeMessage(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<Message>(json, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
