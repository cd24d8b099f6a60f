/*
 * Event argument classes raised by ConnectProtocolHandler on connect, disconnect and version
 * mismatch; their required strings default to empty, not null.
 */
namespace ConnectCompanion.Core.Server;

public class ClientConnectedEventArgs
{
    public string RemoteAddress { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
}

public class ClientDisconnectedEventArgs
{
    public string RemoteAddress { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
}

public class VersionMismatchEventArgs
{
    /// <summary>"phone"=폰 업그레이드 필요, "pc"=PC 업그레이드 필요.</summary>
    public string Side { get; set; } = string.Empty;
    /// <summary>
    /// The AppVersion the phone sent in its Hello, passed on unchanged.
    /// </summary>
    public string PhoneVersion { get; set; } = string.Empty;
    public string? PhoneRequiresPcVersion { get; set; }
}
