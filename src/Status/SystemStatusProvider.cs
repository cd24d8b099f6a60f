/*
 * Produces one StatusMessage per call by comparing cumulative counters with the values kept from
 * the previous call, so each sample measures the interval since the last one. On Windows it reads
 * kernel32 counters; elsewhere it reads /proc. Network bytes come from .NET interface statistics
 * on both.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ConnectCompanion.Core.Protocol;

namespace ConnectCompanion.Core.Status;

/// <summary>
/// PC 상태 측정: CPU(직전 측정 이후 바쁜 시간 비율 %), 메모리 사용률(%), 네트워크 수신·송신(MB/s, 루프백 제외).
/// 첫 측정은 비교할 이전 값이 없어 델타 기준만 만듭니다.
/// </summary>
public sealed class SystemStatusProvider : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    /// <summary>
    /// Cumulative readings from the last Sample; they stay at their defaults until the first call.
    /// </summary>
    private (ulong Idle, ulong Total) _cpu;
    private (long Down, long Up) _net;
    private DateTime _at;

    public StatusMessage Sample()
    {
        var now = DateTime.UtcNow;
        var cpu = CpuTimes();
        var net = NetBytes();
        // On the first call _at is still its default, so the interval is enormous and both network
        // rates come out near zero.
        var seconds = (now - _at).TotalSeconds;
        var total = cpu.Total - _cpu.Total;
        // CPU example: 400 ticks of total time with 300 idle gives 100 × (400 − 300) / 400 = 25%.
        // Network rates are bytes per second divided by 1,048,576, so 2,097,152 bytes received in
        // 1 s gives 2.0.
        var status = new StatusMessage
        {
            // 커널 시간은 유휴 시간을 포함 — 바쁜 시간 = 전체 − 유휴
            Cpu = total == 0 ? 0 : 100.0 * (total - (cpu.Idle - _cpu.Idle)) / total,
            Memory = MemoryLoad(),
            NetDown = (net.Down - _net.Down) / seconds / (1024 * 1024),
            NetUp = (net.Up - _net.Up) / seconds / (1024 * 1024)
        };
        _cpu = cpu;
        _net = net;
        _at = now;
        return status;
    }

    private static (ulong Idle, ulong Total) CpuTimes()
    {
        if (OperatingSystem.IsWindows())
        {
            GetSystemTimes(out var idle, out var kernel, out var user);
            return (idle, kernel + user);
        }
        // /proc/stat 첫 줄: cpu user nice system idle iowait irq softirq steal …
        var f = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(ulong.Parse).ToArray();
        // Idle time counts idle plus iowait, and the total sums all eight fields taken.
        return (f[3] + f[4], f.Aggregate((a, b) => a + b));
    }

    private static double MemoryLoad()
    {
        if (OperatingSystem.IsWindows())
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref m);
            // Example: 16 GB total with 4 GB available gives 75%.
            return 100.0 * (m.ullTotalPhys - m.ullAvailPhys) / m.ullTotalPhys;
        }
        var kb = File.ReadLines("/proc/meminfo").Select(l => l.Split(':'))
            .ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0]));
        return 100.0 * (kb["MemTotal"] - kb["MemAvailable"]) / kb["MemTotal"];
    }

    private static (long Down, long Up) NetBytes()
    {
        long down = 0, up = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up are counted, and loopback is skipped so local traffic
            // does not add to the rates.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var stats = nic.GetIPStatistics();
            down += stats.BytesReceived;
            up += stats.BytesSent;
        }
        return (down, up);
    }

    public void Dispose() { }
}
