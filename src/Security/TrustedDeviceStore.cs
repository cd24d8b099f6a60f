using System.Text.Json;

namespace ConnectCompanion.Core.Security;

/// <summary>
/// 이 PC의 ID와 등록된(신뢰하는) 폰 목록. ApplicationData/ConnectCompanion/ 아래 JSON 파일 하나에 두고,
/// 처음 한 번 읽은 뒤 바뀔 때마다 통째로 다시 씁니다. 세션이 동시에 돌므로 모든 멤버가 한 잠금을 씁니다.
/// </summary>
public static class TrustedDeviceStore
{
    private sealed class StoreFile
    {
        public string PcId { get; set; } = string.Empty;
        public List<TrustedDevice> Devices { get; set; } = [];
    }

    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ConnectCompanion", "trusted-devices.json");
    private static StoreFile? _data;

    /// <summary>이 PC의 고유 ID — 처음 한 번 만들어 저장하고 이후 실행에서도 같습니다.</summary>
    public static string PcId
    {
        get { lock (Gate) return Data.PcId; }
    }

    /// <summary>기기의 페어링 키, 모르는 기기(또는 null)면 null.</summary>
    public static byte[]? KeyFor(string? deviceId)
    {
        lock (Gate)
        {
            var device = Data.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            return device is null ? null : Convert.FromBase64String(device.Key);
        }
    }

    /// <summary>기기를 저장합니다. 같은 DeviceId의 이전 항목은 바꿉니다.</summary>
    public static void Add(TrustedDevice device)
    {
        lock (Gate)
        {
            Data.Devices.RemoveAll(d => d.DeviceId == device.DeviceId);
            Data.Devices.Add(device);
            Save();
        }
    }

    /// <summary>인증된 기기의 마지막 접속 시각을 지금으로.</summary>
    public static void Touch(string deviceId)
    {
        lock (Gate)
        {
            var device = Data.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device is null) return;
            device.LastSeen = DateTime.Now;
            Save();
        }
    }

    // 잠금 안에서만 부릅니다.
    private static StoreFile Data
    {
        get
        {
            if (_data is not null) return _data;
            _data = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(FilePath)) ?? new StoreFile()
                : new StoreFile();
            if (string.IsNullOrEmpty(_data.PcId))
            {
                _data.PcId = Guid.NewGuid().ToString();
                Save();
            }
            return _data;
        }
    }

    private static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
    }
}
