/*
 * Defines every line-delimited JSON message the phone and PC exchange, as subclasses of one
 * polymorphic base. The "type" discriminator selects the concrete class when a line is read and is
 * written when one is sent. Phone requests carry an Id that the matching result or pong echoes
 * back, so replies can be matched to requests. The tests read these properties under camelCase
 * names such as pcNonce and updateRequired, and they show that null optional values are left out
 * of the line.
 */
using System.Reflection;
using System.Text.Json.Serialization;

namespace ConnectCompanion.Core.Protocol;

/// <summary>
/// 줄 단위 JSON 메시지의 기반 형식. 선(wire)의 "type" 문자열은 아래 JsonDerivedType 표가 정하며,
/// 객체 안 어느 자리에 와도 됩니다.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
// 폰 → PC
[JsonDerivedType(typeof(HelloMessage), "hello")]
[JsonDerivedType(typeof(PingMessage), "ping")]
[JsonDerivedType(typeof(PairRequestMessage), "pair_request")]
[JsonDerivedType(typeof(AuthMessage), "auth")]
[JsonDerivedType(typeof(LaunchMessage), "launch")]
[JsonDerivedType(typeof(ListTargetsMessage), "list_targets")]
[JsonDerivedType(typeof(GetIconMessage), "get_icon")]
[JsonDerivedType(typeof(MacroMessage), "macro")]
[JsonDerivedType(typeof(StatusSubscribeMessage), "status_subscribe")]
[JsonDerivedType(typeof(StatusUnsubscribeMessage), "status_unsubscribe")]
// PC → 폰
[JsonDerivedType(typeof(HelloAckMessage), "hello_ack")]
[JsonDerivedType(typeof(PongMessage), "pong")]
[JsonDerivedType(typeof(PairKeyMessage), "pair_key")]
[JsonDerivedType(typeof(PairResultMessage), "pair_result")]
[JsonDerivedType(typeof(AuthResultMessage), "auth_result")]
[JsonDerivedType(typeof(TargetsResultMessage), "targets_result")]
[JsonDerivedType(typeof(LaunchResultMessage), "launch_result")]
[JsonDerivedType(typeof(IconResultMessage), "icon_result")]
[JsonDerivedType(typeof(MacroResultMessage), "macro_result")]
[JsonDerivedType(typeof(StatusMessage), "status")]
public abstract class Message
{
    /// <summary>
    /// Built once from the same attributes the serializer uses. A derived class missing from that
    /// table makes Type throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<Type, string> TypeNames = typeof(Message)
        .GetCustomAttributes<JsonDerivedTypeAttribute>()
        .ToDictionary(a => a.DerivedType, a => (string)a.TypeDiscriminator!);

    /// <summary>선(wire)의 "type" 문자열(로그용).</summary>
    [JsonIgnore]
    public string Type => TypeNames[GetType()];
}

public class HelloMessage : Message
{
    /// <summary>
    /// Compared with the PC's minimum phone version. The tests show "0.9.4" against a "1.0.0" PC
    /// producing updateRequired "phone".
    /// </summary>
    public string AppVersion { get; set; } = string.Empty;
    public string? MinPcVersion { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    /// <summary>
    /// Fed, together with PcNonce and the device id, into the proofs that both sides compute during
    /// auth.
    /// </summary>
    public string? PhoneNonce { get; set; }
}

public class PingMessage : Message
{
    /// <summary>
    /// Echoed in the pong. The tests show that a numeric id gets no reply at all.
    /// </summary>
    public string Id { get; set; } = string.Empty;
}

public class PairRequestMessage : Message
{
    /// <summary>폰의 P-256 공개키(SubjectPublicKeyInfo, base64).</summary>
    public string PublicKey { get; set; } = string.Empty;
}

public class AuthMessage : Message
{
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Proof of holding the paired key, computed for the "phone" role over both nonces. A wrong
    /// proof gets bad_proof, and the third one closes the connection.
    /// </summary>
    public string? Proof { get; set; }
}

public class LaunchMessage : Message
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Either an absolute path or a bare name. The tests show a rooted path that is not a known
    /// target being answered with not_allowed.
    /// </summary>
    public string Identifier { get; set; } = string.Empty;
}

public class ListTargetsMessage : Message
{
    public string Id { get; set; } = string.Empty;
}

public class GetIconMessage : Message
{
    public string Id { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
}

public class MacroMessage : Message
{
    public string Id { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>volume_set의 목표 음량(%).</summary>
    public int? Amount { get; set; }
}

public class StatusSubscribeMessage : Message
{
}

public class StatusUnsubscribeMessage : Message
{
}

public class HelloAckMessage : Message
{
    public int ProtocolVersion { get; set; }
    public string PcName { get; set; } = string.Empty;
    public string PcVersion { get; set; } = string.Empty;
    public string MinPhoneVersion { get; set; } = string.Empty;
    /// <summary>"phone" 또는 "pc": 업데이트가 필요한 쪽.</summary>
    public string? UpdateRequired { get; set; }
    public string PcId { get; set; } = string.Empty;
    /// <summary>
    /// New for each hello; the phone must read it from this ack before it can compute a proof.
    /// </summary>
    public string PcNonce { get; set; } = string.Empty;
    /// <summary>
    /// True when the device id from the hello is already in the trusted list.
    /// </summary>
    public bool Paired { get; set; }
}

public class PongMessage : Message
{
    public string Id { get; set; } = string.Empty;
}

public class PairKeyMessage : Message
{
    /// <summary>PC의 P-256 공개키(SubjectPublicKeyInfo, base64) — 폰이 같은 확인 코드를 계산합니다.</summary>
    public string PcPublicKey { get; set; } = string.Empty;
}

public class PairResultMessage : Message
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public class AuthResultMessage : Message
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// The PC's own proof, computed for the "pc" role, which lets the phone check that the PC holds
    /// the same key.
    /// </summary>
    public string? PcProof { get; set; }
    public string? MacAddress { get; set; }
    public string? BroadcastAddress { get; set; }
    public bool? WakeNicWireless { get; set; }
    public List<string>? WakeWarnings { get; set; }
}

/// <summary>실행 대상 하나: Id는 바로 가기의 전체 경로, Name은 표시 이름.</summary>
public class TargetInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class TargetsResultMessage : Message
{
    public string Id { get; set; } = string.Empty;
    public List<TargetInfo> Targets { get; set; } = [];
}

public class LaunchResultMessage : Message
{
    public string Id { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public class IconResultMessage : Message
{
    public string Id { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    /// <summary>아이콘 PNG(base64). 없으면 생략.</summary>
    public string? Png { get; set; }
}

public class MacroResultMessage : Message
{
    public string Id { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>1초마다 보내는 PC 상태: CPU·메모리 사용률(%)과 네트워크 수신·송신(MB/s).</summary>
public class StatusMessage : Message
{
    public double Cpu { get; set; }
    public double Memory { get; set; }
    public double NetDown { get; set; }
    public double NetUp { get; set; }
}
