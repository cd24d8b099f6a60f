/*
 * Declares plain data: a pairing prompt carrying device name, code, transport and remote, and a
 * trusted-device entry with key and timestamps.
 */
namespace ConnectCompanion.Core.Security;

public sealed record PairingPrompt(string DeviceName, string Code, string Transport, string Remote);
public sealed class TrustedDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public DateTime AddedAt { get; set; }
    public DateTime LastSeen { get; set; }
}
