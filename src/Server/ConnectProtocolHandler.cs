/*
 * Serves one phone connection per HandleClientAsync call: it reads newline-delimited JSON, decodes
 * each line through ProtocolCodec and dispatches it in HandleMessageAsync. Each connection gets a
 * ClientSession that holds the hello and auth state and serializes every write to the stream.
 * Until HandleAuthAsync accepts a proof built from the stored device key and both nonces, only
 * hello, ping, auth and pair requests are handled, so a Hello must come before Auth. Launch
 * requests with rooted paths are checked against a start-menu scan kept in static state shared by
 * all handlers for five minutes. A status subscription runs a background loop that pushes a sample
 * every second until unsubscribe or disconnect.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ConnectCompanion.Core.Protocol;
using ConnectCompanion.Core.Security;
using ConnectCompanion.Core.Status;

namespace ConnectCompanion.Core.Server;

/// <summary>폰의 명령을 받아 처리하는 양(兩) 연결 공용 핸들러. 인증과 버전 협상을 거칩니다.</summary>
public partial class ConnectProtocolHandler
{
    /// <summary>인증·등록은 이 시간 안에 끝나야 합니다(핸드셰이크 교착 방어).</summary>
    private static readonly TimeSpan PairingTimeout = TimeSpan.FromSeconds(60);

    // 승인창이 여러 개 쌓이지 않도록 등록 요청은 전역으로 한 번에 하나만.
    private static readonly SemaphoreSlim PairingGate = new(1, 1);

    /// <summary>
    /// Raised before anything is read, so it fires even for connections that never send a line.
    /// </summary>
    public event EventHandler<ClientConnectedEventArgs>? ClientConnected;
    public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnected;
    /// <summary>
    /// Carries blocked requests, auth outcomes, per-command summaries and unexpected session errors
    /// as text.
    /// </summary>
    public event EventHandler<string>? Log;
    /// <summary>버전 불일치(둘 중 한쪽 강제 업데이트 요구) 발생 시.</summary>
    public event EventHandler<VersionMismatchEventArgs>? VersionMismatch;
    /// <summary>이 PC 앱의 버전. 폰의 MinPcVersion과 비교.</summary>
    public string PcVersion { get; set; } = "0.0.0";
    /// <summary>프로그램 실행 요청 처리 핸들러.</summary>
    public Func<LaunchMessage, Task<(bool, string?)>>? LaunchHandler { get; set; }

    /// <summary>PC가 요구하는 폰 앱 최소 버전.</summary>
    public const string MinPhoneVersion = "0.9.36";

    /// <summary>대상 프로그램 캐시 — 5분. 리스트 갱신 시 허용 목록도 갱신.</summary>
    private static HashSet<string>? _allowedTargets;
    /// <summary>
    /// Compared with DateTime.Now, so a change of the system clock can shorten or stretch the
    /// five-minute window.
    /// </summary>
    private static DateTime _allowedTargetsAt;
    private static readonly object TargetCacheGate = new();

    /// <summary>
    /// Returns true when path equals the Id (full .lnk path) of a scanned target, ignoring case. A
    /// hit in a fresh cache returns at once. A miss or a stale cache triggers a full rescan before
    /// answering, so a shortcut added since the last scan is still accepted. Every rejected path
    /// therefore costs one rescan.
    /// </summary>
    private static bool IsAllowedTarget(string path)
    {
        // Holding the lock across check and rebuild keeps concurrent sessions from reading a
        // half-built set.
        lock (TargetCacheGate)
        {
            if (_allowedTargets is not null && DateTime.Now - _allowedTargetsAt < TimeSpan.FromMinutes(5) &&
                _allowedTargets.Contains(path))
            {
                return true;
            }
            // The set is replaced wholesale, and the timestamp below restarts the five-minute
            // window.
            _allowedTargets = new HashSet<string>(
                ScanStartMenuTargets().Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
            _allowedTargetsAt = DateTime.Now;
            return _allowedTargets.Contains(path);
        }
    }

    /// <summary>
    /// Gathers .lnk shortcuts from the all-users and current-user start menus, keyed by file name
    /// without extension. The common menu is scanned first, so its shortcut wins over a per-user
    /// one with the same name.
    /// </summary>
    private static List<TargetInfo> ScanStartMenuTargets()
    {
        var map = new Dictionary<string, TargetInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)
        })
        {
            // GetFolderPath returns an empty string when the folder is unavailable; such roots are
            // skipped.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                continue;
            }
            try
            {
                // Skipping reparse points keeps the recursion from following junctions or symbolic
                // links into loops or other trees.
                foreach (var lnk in Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                }))
                {
                    var name = Path.GetFileNameWithoutExtension(lnk);
                    var dir = Path.GetDirectoryName(lnk) ?? string.Empty;
                    // 초보자 화면—관리도구/진단/정리 유틸과 제거 항목은 제외
                    string[] excluded =
                    [
                        "Administrative Tools", "관리 도구", "Windows Tools", "Windows 도구",
                        "Windows System", "시스템 도구", "System Tools", "Accessibility", "접근성",
                        "Windows PowerShell", "Startup", "시작프로그램", "Maintenance"
                    ];
                    // Directory tests are substring matches: "...\Programs\Administrative
                    // Tools\Services.lnk" is dropped by the first test. "Uninstall Foo.lnk" is
                    // dropped by the name test. Name tests against the list need an exact match,
                    // so "Startup.lnk" is dropped but "Startup Helper.lnk" is not.
                    if (excluded.Any(s => dir.Contains(s, StringComparison.OrdinalIgnoreCase)) ||
                        excluded.Any(s => name.Equals(s, StringComparison.OrdinalIgnoreCase)) ||
                        name.Contains("uninstall", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("제거", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Duplicate names keep the earlier entry; later shortcuts with the same name
                    // are ignored.
                    if (!map.ContainsKey(name))
                    {
                        map[name] = new TargetInfo { Id = lnk, Name = name };
                    }
                }
            }
            catch (Exception) { }
        }
        // Sorted by display name in the current culture, ignoring case; this list feeds both the
        // list reply and the allowed set.
        return map.Values.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>연결 하나의 세션 상태(협상·인증 결과)와 직렬화된 송신.</summary>
    private sealed class ClientSession(StreamWriter writer)
    {
        /// <summary>
        /// Writes go to the connection stream, which HandleClientAsync owns and disposes.
        /// </summary>
        private readonly StreamWriter _writer = writer;
        /// <summary>
        /// Replies from the message loop, the pairing task and the status loop can overlap, so this
        /// lock lets one line be written at a time.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// Non-null only while a status loop runs.
        /// </summary>
        private CancellationTokenSource? _statusCts;         // 상태 스트림(구독 중일 때만)
        /// <summary>연결이 끊기면 취소됩니다(등록 승인 대기를 멈춤).</summary>
        public CancellationTokenSource Closed { get; } = new();

        public string Remote { get; init; } = string.Empty;
        public string Transport { get; init; } = string.Empty;
        /// <summary>연결을 받은 쪽 주소(멀티 NIC에서 어느 NIC인지 식별).</summary>
        public System.Net.IPAddress? LocalAddress { get; init; }
        /// <summary>
        /// Disposes the socket owner and the stream, which makes the pending read fail and ends the
        /// session loop.
        /// </summary>
        public Action? AbortAction { get; init; }

        // 인사·인증 협상 결과
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        /// <summary>
        /// The phone nonce comes from Hello and PcNonce is regenerated on each Hello; both feed the
        /// proof, so a new Hello changes the proof that is expected.
        /// </summary>
        public string? PhoneNonce { get; set; }
        public string? PcNonce { get; set; }
        /// <summary>
        /// Checked in HandleMessageAsync; once set it stays true for the rest of the connection.
        /// </summary>
        public bool Authenticated { get; set; }
        /// <summary>
        /// Counts bad proofs on this connection only; the third one closes it.
        /// </summary>
        public int FailedAuth { get; set; }

        public void Abort()
        {
            // Exceptions are swallowed because the connection may already be gone.
            try { AbortAction?.Invoke(); } catch { }
        }

        public async Task SendAsync(Message message)
        {
            // Serializing before taking the lock keeps the lock held only for the write itself.
            var json = ProtocolCodec.SerializeMessage(message);
            await _writeLock.WaitAsync();
            try
            {
                // One JSON object per line matches the reader's ReadLineAsync; AutoFlush on the
                // writer sends it at once.
                await _writer.WriteLineAsync(json);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(1);

        /// <summary>상태 스트림 시작(기존 스트림이 있으면 교체) — 1초 간격으로 지속 전송.</summary>
        public void StartStatusPush(CancellationToken clientToken)
        {
            // Any running loop is cancelled first, so one session never has two loops pushing at
            // once.
            StopStatusPush();
            // Linked to the client token, so the loop also ends when the whole handler is
            // cancelled.
            _statusCts = CancellationTokenSource.CreateLinkedTokenSource(clientToken);
            var token = _statusCts.Token;
            // Not awaited: errors in sampling or sending end the loop without any report.
            _ = Task.Run(async () =>
            {
                using var provider = new SystemStatusProvider();
                try
                {
                    provider.Sample(); // 첫 측정은 버리고 델타 기준 생성
                    await Task.Delay(StatusInterval, token); // 델타(네트워크·MB/s) 평활화
                    // The first sent sample arrives about one second after subscribing, then one
                    // per second until cancelled.
                    while (!token.IsCancellationRequested)
                    {
                        // A send on a closed stream throws and is caught below, which ends the
                        // loop.
                        await SendAsync(provider.Sample());
                        await Task.Delay(StatusInterval, token);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            }, token);
        }

        /// <summary>
        /// With no loop running, the null checks make this a no-op, so it can be called repeatedly.
        /// </summary>
        public void StopStatusPush()
        {
            // Cancelled before disposal so the loop sees cancellation and not a disposed source.
            _statusCts?.Cancel();
            _statusCts?.Dispose();
            _statusCts = null;
        }
    }

    /// <summary>연결 하나를 끊길 때까지 처리합니다(줄 단위 JSON 메시지).</summary>
    public async Task HandleClientAsync(
        Stream stream,
        string remoteName,
        string transportName,
        CancellationToken cancellationToken,
        IDisposable? owner = null)
    {
        ClientConnected?.Invoke(this, new ClientConnectedEventArgs { RemoteAddress = remoteName, Transport = transportName });

        try
        {
            using var _ = owner; // 소켓을 스트림보다 늦게 닫습니다(스트림 정리 → 소켓 정리)
            using var __ = stream;
            // leaveOpen is true for reader and writer; the stream is closed only by the using
            // above.
            var reader = new StreamReader(stream, Encoding.UTF8, false, 4 * 1024, true);
            // UTF8Encoding(false) writes no byte-order mark, which would otherwise prefix the
            // first line.
            var writer = new StreamWriter(stream, new UTF8Encoding(false), 4 * 1024, true) { AutoFlush = true };

            // LocalAddress is set only when the owner is a TcpClient; for any other owner it is
            // null.
            var session = new ClientSession(writer)
            {
                LocalAddress = ((owner as TcpClient)?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Address,
                Remote = remoteName,
                Transport = transportName,
                AbortAction = () => { owner?.Dispose(); stream.Dispose(); }
            };

            try
            {
                string? jsonLine;
                // Ends on cancellation (checked only between lines), on end of stream when the
                // peer closes, or by an exception when Abort disposes the stream.
                while (!cancellationToken.IsCancellationRequested && (jsonLine = await reader.ReadLineAsync()) is not null)
                {
                    if (string.IsNullOrWhiteSpace(jsonLine))
                    {
                        continue;
                    }
                    // Lines that decode to null are ignored and the loop reads on.
                    var message = ProtocolCodec.DeserializeMessage(jsonLine);
                    if (message is not null)
                    {
                        // Messages run one at a time in arrival order; a slow handler delays later
                        // ones, except pairing, which runs on its own task.
                        await HandleMessageAsync(message, session, cancellationToken);
                    }
                }
            }
            finally
            {
                // Cancelling Closed stops work still waiting on this session once the read loop
                // ends.
                session.StopStatusPush();
                session.Closed.Cancel();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // 클라이언트가 끊는 정상 경로(포트 스캔 등)는 로그로 남기지 않습니다
        }
        catch (Exception ex)
        {
            // 그 밖의 예상 밖 예외는 종류·메시지·HRESULT를 남겨 진단 단서를 보존합니다
            Log?.Invoke(this, $"세션 오류 ({remoteName}): {ex.GetType().Name}: {ex.Message} (HRESULT 0x{ex.HResult:X8})");
        }
        finally
        {
            // Fires on every exit, including the quiet disconnect path.
            ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs { RemoteAddress = remoteName, Transport = transportName });
        }
    }

    private async Task HandleMessageAsync(Message message, ClientSession session, CancellationToken cancellationToken)
    {
        // 미인증 연결에서는 인사·핑·인증·등록만 허용(그 밖의 요청은 차단·기록)
        if (!session.Authenticated && message is not (HelloMessage or PingMessage or PairRequestMessage or AuthMessage))
        {
            // The connection stays open; only this request is refused with auth_required.
            Log?.Invoke(this, $"[보안] 인증 안 된 연결({session.Remote})의 '{message.Type}' 요청 차단 ({ErrorCodes.AuthBlocked})");
            await session.SendAsync(new AuthResultMessage { Ok = false, Error = "auth_required" });
            return;
        }

        switch (message)
        {
            case HelloMessage hello:
            {
                // 버전 협상 — 둘 중 어느 쪽이든 너무 낮으면 강제 업데이트(거부가 아닌 요구)
                string? updateRequired = null;
                // A too-old phone takes priority; the PC check runs only when the phone passes.
                // Example: phone "0.9.35" against "0.9.36" gives "phone"; phone "1.0.0" requiring
                // "2.0.0" with PcVersion "0.0.0" gives "pc".
                if (VersionCompat.Compare(hello.AppVersion, MinPhoneVersion) < 0)
                {
                    updateRequired = "phone";           // 폰 앱 업그레이드 필요
                }
                else if (hello.MinPcVersion is not null && VersionCompat.Compare(PcVersion, hello.MinPcVersion) < 0)
                {
                    updateRequired = "pc";              // PC 앱 업그레이드 필요
                }
                // Stored even when an update is required, since the hello is still acknowledged.
                session.DeviceId = hello.DeviceId;
                session.DeviceName = hello.DeviceName;
                session.PhoneNonce = hello.PhoneNonce;
                // A fresh PC nonce per Hello means a proof computed for an earlier Hello no longer
                // matches.
                session.PcNonce = PairingCrypto.NewNonce();
                await session.SendAsync(new HelloAckMessage
                {
                    ProtocolVersion = 1,
                    PcName = Environment.MachineName,
                    PcVersion = PcVersion,
                    MinPhoneVersion = MinPhoneVersion,
                    UpdateRequired = updateRequired,
                    PcId = TrustedDeviceStore.PcId,
                    PcNonce = session.PcNonce,
                    Paired = hello.DeviceId is not null && TrustedDeviceStore.KeyFor(hello.DeviceId) is not null
                });
                // Logged for every hello, whether or not an update is required.
                Log?.Invoke(this, $"[인사] 폰 앱 v{hello.AppVersion} (PC v{hello.MinPcVersion ?? "-"} 이상 요구) / 이 PC v{PcVersion}");
                if (updateRequired is not null)
                {
                    VersionMismatch?.Invoke(this, new VersionMismatchEventArgs
                    {
                        Side = updateRequired,
                        PhoneVersion = hello.AppVersion,
                        PhoneRequiresPcVersion = hello.MinPcVersion
                    });
                }
                break;
            }
            case PingMessage ping:
            {
                // Echoing the Id lets the phone match the pong to its ping.
                await session.SendAsync(new PongMessage { Id = ping.Id });
                break;
            }
            case AuthMessage auth:
            {
                await HandleAuthAsync(auth, session);
                break;
            }
            case PairRequestMessage pair:
            {
                // 승인창은 세션 태스크 밖(별도 태스크)에서 — 핸드셰이크가 멎지 않게(전체 토큰이라 PC 종료 시 같이 끊김)
                _ = Task.Run(() => HandlePairRequestAsync(pair, session, cancellationToken), cancellationToken);
                // Not awaited, so the loop keeps reading while the approval prompt is open.
                break;
            }
            case LaunchMessage launch:
            {
                // Only rooted paths are checked against the allowed set; any other identifier goes
                // straight to LaunchHandler.
                if (Path.IsPathRooted(launch.Identifier) && !IsAllowedTarget(launch.Identifier))
                {
                    Log?.Invoke(this, $"[보안] 허용 목록 밖 프로그램 실행 요청 차단: {launch.Identifier} ({ErrorCodes.LaunchNotAllowed})");
                    await session.SendAsync(new LaunchResultMessage { Id = launch.Id, Ok = false, Error = "not_allowed" });
                    break;
                }
                // Without a LaunchHandler every launch fails with unmapped_identifier.
                var (ok, error) = LaunchHandler is not null
                    ? await LaunchHandler(launch)
                    : (false, "unmapped_identifier");
                await session.SendAsync(new LaunchResultMessage { Id = launch.Id, Ok = ok, Error = error });
                break;
            }
            case ListTargetsMessage listTargets:
            {
                // Scans afresh on every request; the scan does not update the allowed-target
                // cache.
                var targets = ScanStartMenuTargets();
                await session.SendAsync(new TargetsResultMessage { Id = listTargets.Id, Targets = targets });
                Log?.Invoke(this, $"[프로그램 목록] {targets.Count}개 전송");
                break;
            }
            case GetIconMessage getIcon:
            {
                // Null when no icon could be extracted; the reply then carries a null Png.
                string? png = IconExtractor.ExtractPngBase64(getIcon.Identifier);
                await session.SendAsync(new IconResultMessage
                {
                    Id = getIcon.Id,
                    Identifier = getIcon.Identifier,
                    Png = png
                });
                // Size is the base64 length divided by 1024 with integer division: a
                // 3,000-character string logs as "2KB".
                Log?.Invoke(this, $"[아이콘] {Path.GetFileNameWithoutExtension(getIcon.Identifier)} → {(png is null ? "없음" : png.Length / 1024 + "KB")}");
                break;
            }
            case MacroMessage macro:
            {
                var (ok, error) = Macro.MacroExecutor.Execute(macro.Action, macro.Amount);
                await session.SendAsync(new MacroResultMessage { Id = macro.Id, Ok = ok, Error = error });
                // The amount is shown as a percentage only when the phone sent one.
                Log?.Invoke(this, $"[매크로] {macro.Action}{(macro.Amount.HasValue ? $" {macro.Amount}%" : "")} → {(ok ? "성공" : "실패 (" + error + ")")}");
                break;
            }
            case StatusSubscribeMessage:
            {
                // Replaces any stream already running for this session.
                session.StartStatusPush(cancellationToken);
                Log?.Invoke(this, "[상태] 구독 시작 — 1초마다 전송");
                break;
            }
            case StatusUnsubscribeMessage:
            {
                session.StopStatusPush();
                Log?.Invoke(this, "[상태] 구독 해제");
                break;
            }
        }
    }

    /// <summary>새 기기 등록 요청을 로컬 사용자에게 물어 승인 여부를 돌려줍니다.</summary>
    public Func<PairingPrompt, CancellationToken, Task<bool>>? PairingApprover { get; set; }

    /// <summary>저장된 키로 폰의 증명을 확인하는 인증 처리입니다.</summary>
    private async Task HandleAuthAsync(AuthMessage auth, ClientSession session)
    {
        // Needs a prior Hello on this connection (both nonces set) and the same DeviceId announced
        // there.
        if (session.PcNonce is null || session.PhoneNonce is null || auth.DeviceId != session.DeviceId)
        {
            await session.SendAsync(new AuthResultMessage { Ok = false, Error = "bad_request" });
            return;
        }
        // Null when the device has no stored key.
        var key = TrustedDeviceStore.KeyFor(auth.DeviceId);
        if (key is null)
        {
            await session.SendAsync(new AuthResultMessage { Ok = false, Error = "unknown_device" });
            return;
        }
        // The expected proof uses the label "phone" and the reply uses "pc", so the two proofs for
        // one key and nonce pair differ.
        if (!PairingCrypto.ProofEquals(PairingCrypto.Proof(key, "phone", session.PcNonce, session.PhoneNonce, auth.DeviceId), auth.Proof))
        {
            session.FailedAuth++;
            Log?.Invoke(this, $"[보안] 인증 실패 — 증명 불일치 ({session.Remote}, {session.FailedAuth}회) ({ErrorCodes.AuthBadProof})");
            await session.SendAsync(new AuthResultMessage { Ok = false, Error = "bad_proof" });
            // Example: the third mismatch makes FailedAuth 3, and Abort runs after the bad_proof
            // reply has been sent.
            if (session.FailedAuth >= 3)
            {
                session.Abort(); // 3회째 실패: 세션 종료(버틴 연결 방지)
            }
            return;
        }
        session.Authenticated = true;
        // Marks the stored device as used, as recorded by TrustedDeviceStore.
        TrustedDeviceStore.Touch(auth.DeviceId);
        // PC→폰 상호 증명 + Wake-on-LAN 정보
        var wake = WakeInfo.Find(session.LocalAddress);
        await session.SendAsync(new AuthResultMessage
        {
            Ok = true,
            PcProof = PairingCrypto.Proof(key, "pc", session.PcNonce, session.PhoneNonce, auth.DeviceId),
            MacAddress = wake?.MacAddress,
            BroadcastAddress = wake?.BroadcastAddress,
            WakeNicWireless = wake?.IsWireless,
            WakeWarnings = wake is { Warnings.Count: > 0 } ? wake.Warnings : null
        });
        // Logged only after the success reply has been written.
        Log?.Invoke(this, $"[보안] 인증됨: {session.DeviceName} ({session.Transport})");
    }

    /// <summary>버퍼 내용을 0으로 지웁니다.</summary>
    private static void CryptographicZero(byte[] buffer)
    {
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
    }
}
