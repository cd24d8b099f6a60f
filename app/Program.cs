/*
 * Runs the console companion. It builds one shared ConnectProtocolHandler, turns its events into
 * timestamped console lines, answers pairing prompts from typed input, and launches targets
 * through the shell. It then accepts TCP clients until Ctrl+C. Each accepted connection is handed
 * to HandleClientAsync without being awaited, so several phones are served side by side by the
 * same handler.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ConnectCompanion.Core.Server;

// 콘솔 컴패니언 서버: TCP 5555(IPv4·IPv6)에서 폰 연결을 받아 각각 ConnectProtocolHandler에 넘깁니다.
Console.OutputEncoding = System.Text.Encoding.UTF8; // 한글 로그가 어느 콘솔 코드 페이지에서도 읽히도록
var handler = new ConnectProtocolHandler
{
    PcVersion = Assembly.GetEntryAssembly()!.GetName().Version!.ToString(3)
};
handler.Log += (_, line) => Print(line);
handler.ClientConnected += (_, e) => Print($"연결됨: {e.RemoteAddress} ({e.Transport})");
handler.ClientDisconnected += (_, e) => Print($"연결 끊김: {e.RemoteAddress} ({e.Transport})");
// Side "phone" means the phone app is below MinPhoneVersion. Any other side is reported as this PC
// being older than the version the phone demands.
handler.VersionMismatch += (_, e) => Print(e.Side == "phone"
    ? $"폰 앱 업데이트 필요: v{e.PhoneVersion} < v{ConnectProtocolHandler.MinPhoneVersion} ({ErrorCodes.PhoneAppOutdated})"
    : $"PC 앱 업데이트 필요: 폰이 v{e.PhoneRequiresPcVersion} 이상 요구, 이 PC v{handler.PcVersion} ({ErrorCodes.PcAppOutdated})");

// 취소된 질문이 남긴 콘솔 읽기는 다음 질문이 이어받습니다(입력 한 줄이 엉뚱한 질문에 먹히지 않게).
Task<string?>? answer = null;
handler.PairingApprover = async (prompt, token) =>
{
    Print($"등록 요청: {prompt.DeviceName} ({prompt.Transport}, {prompt.Remote}) — 확인 코드 {prompt.Code}");
    Print("폰에 같은 코드가 보이면 y, 아니면 n 을 입력하세요:");
    // A read left running by a cancelled prompt is reused here, so at most one Console.ReadLine is
    // pending at a time. WaitAsync throws on timeout or disconnect, and the pairing code treats
    // that as a denial.
    answer = answer is { IsCompleted: false } ? answer : Task.Run(Console.ReadLine);
    return (await answer.WaitAsync(token))?.Trim() == "y";
};
handler.LaunchHandler = launch => Task.FromResult(Launch(launch.Identifier));

var listener = new TcpListener(IPAddress.IPv6Any, 5555);
// DualMode on the IPv6 wildcard address also accepts IPv4 peers, as mapped addresses, on the same
// port.
listener.Server.DualMode = true;
try
{
    listener.Start();
}
catch (Exception ex)
{
    // Binding can fail, for example when the port is already taken; the process then prints a
    // diagnosis and exits with code 1.
    var (code, detail) = ErrorCodes.DiagnoseWifi(ex);
    Print($"{detail} ({code}) {ErrorCodes.Describe(ex)}");
    return 1;
}

using var stop = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive. The accept loop then ends through the token, and the
// listener is stopped before the program returns 0.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Print($"Connect Companion v{handler.PcVersion}: TCP 5555 대기 중 (Ctrl+C로 종료)");
try
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync(stop.Token);
        _ = handler.HandleClientAsync(client.GetStream(), client.Client.RemoteEndPoint?.ToString() ?? "?", "Wi-Fi", stop.Token, client);
    }
}
catch (OperationCanceledException) { }
listener.Stop();
return 0;

static void Print(string line) => Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}");

static (bool, string?) Launch(string identifier)
{
    // Only absolute paths are checked up front. Bare names such as "notepad" go straight to the
    // shell, which resolves them itself.
    if (Path.IsPathRooted(identifier) && !File.Exists(identifier))
    {
        Print($"실행 대상 없음: {identifier} ({ErrorCodes.LaunchNotFound})");
        return (false, "not_found");
    }
    try
    {
        // 셸 실행 — Windows에서는 .lnk 바로 가기도 엽니다.
        Process.Start(new ProcessStartInfo(identifier) { UseShellExecute = true })?.Dispose();
        return (true, null);
    }
    catch (Exception ex)
    {
        Print($"프로그램 시작 실패: {identifier} ({ErrorCodes.LaunchFailed}) {ErrorCodes.Describe(ex)}");
        return (false, "launch_failed");
    }
}
