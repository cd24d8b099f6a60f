namespace ConnectCompanion.Core.Server;

/// <summary>
/// PC 쪽 에러 코드. 로그에 표시되는 16진 코드를 보고 개발자가 소스를 바로 찾아갈 수 있도록
/// 영역별로 번호를 나눕니다.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// These strings appear verbatim in log lines. Changing a value breaks searches for it in
    /// existing logs.
    /// </summary>
    public const string Unknown                  = "0x1000020001"; // 미분류 예외(원인·메시지를 함께 기록)
    public const string BtServiceStopped          = "0x1000120001"; // Bluetooth 서비스 중지
    public const string BtNoRadio                 = "0x1000120002"; // Bluetooth 라디오 없음
    public const string BtListenFailed            = "0x1000120003"; // Bluetooth 리스너 시작 실패
    public const string WifiPortInUse             = "0x1000220001"; // Wi-Fi 포트 이미 사용 중
    public const string WifiListenFailed          = "0x1000220002"; // Wi-Fi 리스너 시작 실패
    public const string LaunchNotFound            = "0x1000310001"; // 실행 대상 없음
    public const string LaunchFailed              = "0x1000320002"; // 프로그램 시작 실패
    public const string LaunchNotAllowed = "0x1000310003"; // 허용 목록 밖 경로(스캔된 대상만 실행)
    public const string WakeSettings              = "0x1000410001"; // 자동 연결 설정 저장 실패
    public const string AuthBlocked               = "0x1001010001"; // 미인증 연결의 요청 차단
    public const string PairDenied                = "0x1001010002"; // 등록 요청 거부(PC 창/타임아웃)
    public const string AuthBadProof              = "0x1001020003"; // 인증 증명 불일치
    public const string PhoneAppOutdated          = "0x1000710001"; // 폰 앱 업그레이드 필요
    public const string PcAppOutdated             = "0x1000710002"; // PC 앱 업그레이드 필요
    public const string AutoStartSaveFailed       = "0x1000820001"; // 자동 시작 레지스트리 저장 실패
    public const string UiLogAction               = "0x1000910001"; // UI 조작 실패

    /// <summary>예외를 원인이 남도록 풀어 씁니다 — 내부(InnerException)까지 포함해 진단 단서를 보존합니다.</summary>
    public static string Describe(Exception ex)
    {
        var msg = string.IsNullOrWhiteSpace(ex.Message) ? "(메시지 없음)" : ex.Message.Trim();
        var inner = ex.InnerException is { } i && !string.IsNullOrWhiteSpace(i.Message)
            ? $" ← {i.GetType().Name}: {i.Message.Trim()}"
            : "";
        // Only one level of InnerException is shown. An HResult of -2146232800 prints as
        // 0x80131620, because X8 formats the raw 32 bits.
        return $"{ex.GetType().Name}: {msg} (HRESULT 0x{ex.HResult:X8}){inner}";
    }

    /// <summary>블루투스 리스너 실패 원인 진단 — 서비스 상태를 직접 확인해 실제 원인을 씁니다.</summary>
    public static (string Code, string Detail) DiagnoseBluetooth(Exception ex)
    {
        // The service state is checked before the exception type, so a stopped bthserv is reported
        // even for a PlatformNotSupportedException.
        try
        {
            using var bt = new System.ServiceProcess.ServiceController("bthserv");
            if (bt.Status != System.ServiceProcess.ServiceControllerStatus.Running)
            {
                return (BtServiceStopped,
                    $"Bluetooth 지원 서비스(bthserv)가 '{bt.Status}' 상태입니다. Bluetooth 어댑터(동글)가 꽂혀 있고 Windows 설정에서 Bluetooth가 켜져 있는지 확인하세요.");
            }
        }
        catch { /* 서비스 조회 자체가 실패하면 일반 메시지로 대체 */ }

        return ex switch
        {
            PlatformNotSupportedException => (BtNoRadio,
                "Bluetooth 라디오를 찾지 못했습니다. 어댑터가 없거나 꺼져 있습니다."),
            _ => (BtListenFailed, "Bluetooth 리스너를 시작하지 못했습니다.")
        };
    }

    /// <summary>Wi-Fi 리스너 실패 원인 진단.</summary>
    public static (string Code, string Detail) DiagnoseWifi(Exception ex)
    {
        // Only AddressAlreadyInUse gets its own code. The message names fixed ports rather than
        // ones read from the listener.
        return ex switch
        {
            System.Net.Sockets.SocketException se
                when se.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse =>
                (WifiPortInUse, "TCP 5555 또는 UDP 5556 포트를 다른 프로그램(또는 이미 실행 중인 Connect Companion)이 사용 중입니다."),
            _ => (WifiListenFailed, "Wi-Fi 리스너를 시작하지 못했습니다.")
        };
    }
}
