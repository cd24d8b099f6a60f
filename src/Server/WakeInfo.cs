/*
 * Collects what is needed to wake this PC over the LAN. It gathers the MAC address of one chosen
 * adapter, the IPv4 broadcast address of its subnet, whether that adapter is wireless, and
 * warnings about settings that can block waking. Find keeps adapters that are up and look
 * physical, either Ethernet or Wi-Fi, and picks one. It derives the address data and passes the
 * adapter to Diagnose, which reads the registry for the warnings. Any exception in Find returns
 * null.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace ConnectCompanion.Core.Server;

public sealed record WakeInfo(
    string MacAddress,
    string BroadcastAddress,
    bool IsWireless,
    List<string> Warnings)
{
    /// <summary>
    /// These are matched as substrings of the lowercased adapter description and name, so an
    /// adapter whose text contains any of them is dropped even when its type is Ethernet.
    /// </summary>
    static readonly string[] VirtualKeywords =
    {
        "virtual", "vpn", "radmin", "tailscale", "zerotier", "hamachi", "wintun",
        "wireguard", "tap-", "tap adapter", "hyper-v", "vmware", "virtualbox",
        "vethernet", "loopback", "bluetooth", "npcap", "teredo", "isatap", "openvpn",
        "nordlynx", "parsec"
    };

    /// 폰이 보낸 localAddress와 일치하는 NIC 선택 → non-wireless 우선 → 이더넷 fallback
    public static WakeInfo? Find(IPAddress? localAddress)
    {
        try
        {
            var all = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && IsPhysicalCandidate(n))
                .ToList();

            // 1) 폰 IP와 일치하는 NIC
            NetworkInterface? nic = null;
            if (localAddress != null)
            {
                var ip = localAddress.IsIPv4MappedToIPv6 ? localAddress.MapToIPv4() : localAddress;
                nic = all.FirstOrDefault(n => n.GetIPProperties().UnicastAddresses
                    .Any(u => u.Address.Equals(ip)));
            }
            // 2) non-wireless + 기본 게이트웨이
            nic ??= all.FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 && HasIPv4Gateway(n));
            // 3) 이더넷 fallback
            nic ??= all.FirstOrDefault(HasIPv4Gateway);
            // With no usable adapter, for example only virtual or gateway-less ones, the result is
            // null.
            if (nic == null) return null;

            var bytes = nic.GetPhysicalAddress().GetAddressBytes();
            var mac = string.Join(":", bytes.Select(b => b.ToString("X2")));

            string? broadcast = null;
            var ipv4 = nic.GetIPProperties().UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4?.IPv4Mask != null)
            {
                var a = ipv4.Address.GetAddressBytes();
                var m = ipv4.IPv4Mask.GetAddressBytes();
                var b = new byte[4];
                for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
                broadcast = new IPAddress(b).ToString();
            }

            bool wireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            return new WakeInfo(mac, broadcast!, wireless, Diagnose(nic, wireless));
        }
        catch { return null; }
    }

    static List<string> Diagnose(NetworkInterface nic, bool wireless)
    {
        var w = new List<string>();
        if (wireless)
            w.Add("이 PC는 무선 랜으로 연결돼 있어 꺼진 상태에서는 켜기가 대부분 안 됩니다. 유선 랜을 권장합니다.");
        try
        {
            using var pk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power");
            // Only an integer value of exactly 1 adds the warning; a missing key, another value
            // type or a registry error adds nothing.
            if (pk?.GetValue("HiberbootEnabled") is int v && v == 1)
                w.Add("Windows '빠른 시작'이 켜져 있어 종료 후 켜기가 안 될 수 있습니다. 제어판 → 전원 옵션 → 전원 단추 작동 설정에서 끄세요.");
        }
        catch { }
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
            if (cls != null)
            {
                foreach (var sub in cls.GetSubKeyNames())
                {
                    using var k = cls.OpenSubKey(sub);
                    // Subkeys are matched to the adapter by comparing NetCfgInstanceId with
                    // NetworkInterface.Id, ignoring case, and the loop stops after the first
                    // match.
                    if (!string.Equals(k?.GetValue("NetCfgInstanceId") as string, nic.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the string "0" counts as disabled, so a missing value or any other
                    // value produces no warning.
                    if (k?.GetValue("*WakeOnMagicPacket") is string s && s == "0")
                        w.Add("랜 카드의 '매직 패킷 웨이크 온'이 꺼져 있습니다. 장치 관리자 → 네트워크 어댑터 → 고급 탭에서 켜세요.");
                    if (k?.GetValue("S5WakeOnLan") is string s2 && s2 == "0")
                        w.Add("랜 카드의 '웨이크 온 랜 종료(Shutdown Wake-On-LAN)'가 꺼져 있습니다. 장치 관리자 → 네트워크 어댑터 → 고급 탭에서 켜세요.");
                    break;
                }
            }
        }
        catch { }
        return w;
    }

    static bool IsPhysicalCandidate(NetworkInterface n)
    {
        if (n.NetworkInterfaceType is not (
            NetworkInterfaceType.Ethernet or
            NetworkInterfaceType.FastEthernetT or
            NetworkInterfaceType.FastEthernetFx or
            NetworkInterfaceType.Wireless80211 or
            NetworkInterfaceType.GigabitEthernet)) return false;
        var hay = (n.Description + " " + n.Name).ToLowerInvariant();
        if (VirtualKeywords.Any(hay.Contains)) return false;
        var mac = n.GetPhysicalAddress().GetAddressBytes();
        if (mac.Length != 6) return false;
        if ((mac[0] & 0x02) != 0) return false; // locally-administered
        return true;
    }

    static bool HasIPv4Gateway(NetworkInterface n) =>
        n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
}
