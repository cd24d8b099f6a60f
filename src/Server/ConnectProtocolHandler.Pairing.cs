/*
 * Only one pairing runs at a time across all connections, enforced by PairingGate. A request that
 * cannot enter within PairingTimeout is answered with busy. Every outcome ends with a pair_result,
 * with two exceptions: a successful key agreement first sends pair_key, and a phone that leaves
 * ends the exchange without a reply.
 */
using System.Security.Cryptography;
using ConnectCompanion.Core.Protocol;
using ConnectCompanion.Core.Security;

namespace ConnectCompanion.Core.Server;

public partial class ConnectProtocolHandler
{
    /// <summary>
    /// 새 기기 등록: P-256 키 합의 → 폰에 PC 공개키 전송(양쪽에 같은 6자리 코드) → PC 사용자 승인 → 신뢰 목록 저장.
    /// 연결은 인증 전 상태로 남고, 폰은 새 키로 auth를 보냅니다.
    /// </summary>
    private async Task HandlePairRequestAsync(PairRequestMessage pair, ClientSession session, CancellationToken cancellationToken)
    {
        // Linked to the session, so a phone that disconnects cancels both the gate wait and the
        // approval prompt.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.Closed.Token);
        byte[]? key = null;
        var entered = false;
        try
        {
            // 기기는 이 연결의 인사(hello)가 밝힌 그 기기입니다.
            var deviceId = session.DeviceId;
            // Without a prior hello there is no device id to store, so the request is refused as
            // bad_request.
            if (deviceId is null)
            {
                await session.SendAsync(new PairResultMessage { Ok = false, Error = "bad_request" });
                return;
            }
            entered = await PairingGate.WaitAsync(PairingTimeout, cts.Token);
            if (!entered)
            {
                await session.SendAsync(new PairResultMessage { Ok = false, Error = "busy" });
                return;
            }
            string code, pcPublicKey;
            try
            {
                (key, code, pcPublicKey) = PairingCrypto.Agree(pair.PublicKey);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                await session.SendAsync(new PairResultMessage { Ok = false, Error = "bad_key" });
                return;
            }
            await session.SendAsync(new PairKeyMessage { PcPublicKey = pcPublicKey });

            var name = session.DeviceName ?? deviceId;
            var approved = false;
            // The timeout starts only after the code has been sent, which gives the user the full
            // PairingTimeout to compare codes.
            cts.CancelAfter(PairingTimeout);
            try
            {
                // With no approver set, every request is denied.
                approved = PairingApprover is not null &&
                    await PairingApprover(new PairingPrompt(name, code, session.Transport, session.Remote), cts.Token);
            }
            catch (OperationCanceledException) { } // 시간 초과·연결 끊김은 거부
            if (!approved)
            {
                Log?.Invoke(this, $"[보안] 등록 거부: {name} ({session.Remote}) ({ErrorCodes.PairDenied})");
                await session.SendAsync(new PairResultMessage { Ok = false, Error = "denied" });
                return;
            }
            // The tests show that a device pairing again replaces its earlier entry, so only its
            // newest key is kept.
            TrustedDeviceStore.Add(new TrustedDevice
            {
                DeviceId = deviceId,
                Name = name,
                Key = Convert.ToBase64String(key),
                AddedAt = DateTime.Now
            });
            await session.SendAsync(new PairResultMessage { Ok = true });
            Log?.Invoke(this, $"[보안] 기기 등록됨: {name} ({session.Transport})");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // 폰이 떠나 송신·대기가 끝난 경우 — 조용히 등록을 마칩니다
        }
        finally
        {
            // The shared key is wiped whether or not pairing succeeded. The gate is released only
            // if this call actually entered it.
            if (key is not null) CryptographicZero(key);
            if (entered) PairingGate.Release();
        }
    }
}
