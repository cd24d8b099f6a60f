/*
 * Drives the protocol handler end to end through the Phone helper, with one real loopback
 * connection per test, and checks replies as parsed JSON. The tests cover the hello handshake and
 * version checks, what is refused before auth, pairing and proof-based auth, the requests served
 * after auth, and the status push loop. TrustedDeviceStore is called statically. Each phone
 * therefore gets a new GUID-based device id, so pairings stored by one test are never found by
 * another.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ConnectCompanion.Core.Server;

namespace ConnectCompanion.Tests;

/// <summary>폰 연결 하나로 본 각 작업: 인사, 인증 전 차단, 등록·인증, 요청 처리, 상태 스트림.</summary>
public class ConnectionTests
{
    /// <summary>
    /// A handler that approves every pairing immediately, for tests that only need an authenticated
    /// phone.
    /// </summary>
    private static ConnectProtocolHandler Approving() =>
        new() { PcVersion = "1.0.0", PairingApprover = (_, _) => Task.FromResult(true) };

    [Fact]
    public async Task Hello_IsAcked_AndAnOutdatedSideIsAskedToUpdate()
    {
        var handler = new ConnectProtocolHandler { PcVersion = "1.0.0" };
        var sides = new List<string>();
        handler.VersionMismatch += (_, e) => sides.Add(e.Side);
        using var phone = await Phone.ConnectAsync(handler);

        var ack = await phone.HelloAsync();
        Assert.Equal("hello_ack", ack.Text("type"));
        Assert.False(ack.GetProperty("paired").GetBoolean());
        Assert.NotEmpty(ack.Text("pcNonce"));
        Assert.NotEmpty(ack.Text("pcId"));
        // With matching versions neither side needs an update, so the field is absent.
        Assert.False(ack.TryGetProperty("updateRequired", out _));

        // A 0.9.4 phone is below the PC's minimum, while a phone demanding PC 1.0.1 outranks this
        // 1.0.0 PC.
        Assert.Equal("phone", (await phone.HelloAsync("0.9.4")).Text("updateRequired"));
        Assert.Equal("pc", (await phone.HelloAsync("1.0.0", "1.0.1")).Text("updateRequired"));
        // A ping round trip ensures the handler has raised both events before the list is checked.
        await phone.AskAsync(new { type = "ping", id = "p" });
        Assert.Equal(["phone", "pc"], sides);
    }

    [Fact]
    public async Task BeforeAuth_OnlyPingIsServed_AndBadLinesGetNoReply()
    {
        using var phone = await Phone.ConnectAsync(new ConnectProtocolHandler());

        Assert.Equal("auth_required", (await phone.AskAsync(new { type = "list_targets", id = "l1" })).Text("error"));
        // Non-JSON, an unknown type, a missing type and a wrongly typed id each get no reply, so
        // the next line read must be the pong.
        foreach (var line in new[] { "not json", """{"type":"nope"}""", """{"id":"x"}""", """{"type":"ping","id":5}""" })
        {
            await phone.SendAsync(line);
        }
        var pong = await phone.AskAsync("""{"id":"p1","type":"ping"}""");
        Assert.Equal(("pong", "p1"), (pong.Text("type"), pong.Text("id")));
    }

    [Fact]
    public async Task Pairing_ShowsTheSameCode_ThenAuthProvesBothSides()
    {
        string? shown = null;
        var handler = new ConnectProtocolHandler { PairingApprover = (p, _) => Task.FromResult((shown = p.Code) is not null) };
        using var phone = await Phone.ConnectAsync(handler);
        await phone.HelloAsync();

        var (code, result) = await phone.PairAsync();
        Assert.True(result.GetProperty("ok").GetBoolean());
        // The phone's code comes from its own key derivation, so equality shows both sides agreed
        // on the same key.
        Assert.Equal(code, shown);
        var auth = await phone.AuthAsync();
        Assert.True(auth.GetProperty("ok").GetBoolean());
        Assert.Equal(phone.Proof("pc"), auth.Text("pcProof"));

        // A new connection with the same device id is reported as paired without pairing again.
        using var again = await Phone.ConnectAsync(handler, phone.DeviceId);
        Assert.True((await again.HelloAsync()).GetProperty("paired").GetBoolean());
    }

    [Fact]
    public async Task Pairing_IsRefused_BeforeHello_ForABadKey_AndWhenDenied()
    {
        var handler = new ConnectProtocolHandler { PairingApprover = (_, _) => Task.FromResult(false) };
        using var phone = await Phone.ConnectAsync(handler);

        // Sent before hello, so there is no device id yet and the key is never examined.
        Assert.Equal("bad_request", (await phone.AskAsync(new { type = "pair_request", publicKey = "" })).Text("error"));
        await phone.HelloAsync();
        Assert.Equal("bad_key", (await phone.AskAsync(new { type = "pair_request", publicKey = "not base64" })).Text("error"));
        var (_, result) = await phone.PairAsync();
        Assert.Equal("denied", result.Text("error"));
        // A denied pairing stores nothing, so auth finds no device.
        Assert.Equal("unknown_device", (await phone.AuthAsync()).Text("error"));
    }

    [Fact]
    public async Task Pairing_IsCancelled_WhenThePhoneLeaves()
    {
        var cancelled = new TaskCompletionSource();
        var handler = new ConnectProtocolHandler
        {
            PairingApprover = async (_, token) =>
            {
                using var registration = token.Register(() => cancelled.TrySetResult());
                // The approver only ends through cancellation, so the test passes only if closing
                // the phone cancels its token.
                await Task.Delay(Timeout.Infinite, token);
                return true;
            }
        };
        var phone = await Phone.ConnectAsync(handler);
        await phone.HelloAsync();
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        Assert.Equal("pair_key", (await phone.AskAsync(new { type = "pair_request", publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) })).Text("type"));
        phone.Dispose();
        await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Auth_BeforeHello_IsBadRequest_AndThreeBadProofsClose()
    {
        var handler = Approving();
        using var paired = await Phone.AuthenticatedAsync(handler);
        using var phone = await Phone.ConnectAsync(handler, paired.DeviceId);

        // Auth before hello has no PC nonce to check against and is refused.
        Assert.Equal("bad_request", (await phone.AuthAsync()).Text("error"));
        await phone.HelloAsync();
        for (int i = 0; i < 3; i++)
        {
            // The other connection's proof was built over different nonces, so it fails here.
            // After the third failure the handler closes the connection, and the read returns
            // null.
            Assert.Equal("bad_proof", (await phone.AuthAsync(paired.Proof("phone"))).Text("error"));
        }
        Assert.Null(await phone.ReadAsync());
    }

    [Fact]
    public async Task AfterAuth_RequestsAreServed()
    {
        var handler = Approving();
        // The launch handler's result is passed straight through, so its error text is what the
        // phone sees.
        handler.LaunchHandler = m => Task.FromResult<(bool, string?)>((false, "handled " + m.Identifier));
        using var phone = await Phone.AuthenticatedAsync(handler);
        var missing = Path.Combine(Path.GetTempPath(), "no-such-program.lnk");

        var launch = await phone.AskAsync(new { type = "launch", id = "x1", identifier = "notepad" });
        Assert.Equal(("launch_result", "x1", "handled notepad"), (launch.Text("type"), launch.Text("id"), launch.Text("error")));
        // A rooted path that is not a known target is refused before the launch handler is
        // consulted.
        Assert.Equal("not_allowed", (await phone.AskAsync(new { type = "launch", id = "x2", identifier = missing })).Text("error"));
        handler.LaunchHandler = null;
        // With no launch handler, a bare name has nothing to map to.
        Assert.Equal("unmapped_identifier", (await phone.AskAsync(new { type = "launch", id = "x3", identifier = "notepad" })).Text("error"));

        var targets = await phone.AskAsync(new { type = "list_targets", id = "l1" });
        Assert.Equal(JsonValueKind.Array, targets.GetProperty("targets").ValueKind);
        var icon = await phone.AskAsync(new { type = "get_icon", id = "i1", identifier = missing });
        Assert.Equal(("icon_result", missing), (icon.Text("type"), icon.Text("identifier")));
        // A missing file has no icon, so png is left out.
        Assert.False(icon.TryGetProperty("png", out _));

        Assert.Equal("unknown_action", (await phone.AskAsync(new { type = "macro", id = "m1", action = "dance" })).Text("error"));
        // volume_set without an amount is rejected before any key is pressed.
        Assert.Equal("bad_amount", (await phone.AskAsync(new { type = "macro", id = "m2", action = "volume_set" })).Text("error"));
    }

    [Fact]
    public async Task Status_IsPushedUntilUnsubscribed()
    {
        using var phone = await Phone.AuthenticatedAsync(Approving());

        await phone.SendAsync(new { type = "status_subscribe" });
        // Allows up to 3 s for the first status line to arrive.
        var status = (await phone.ReadAsync(3))!.Value;
        Assert.Equal("status", status.Text("type"));
        Assert.InRange(status.GetProperty("cpu").GetDouble(), 0, 100);
        Assert.InRange(status.GetProperty("memory").GetDouble(), 0, 100);

        await phone.SendAsync(new { type = "status_unsubscribe" });
        await phone.SendAsync(new { type = "ping", id = "p" });
        // Status lines already in flight are skipped until the pong arrives. After that, nothing
        // may arrive for 1.5 s, which is longer than the 1 s push interval.
        while ((await phone.ReadAsync())!.Value.Text("type") != "pong") { }
        await Assert.ThrowsAsync<TimeoutException>(() => phone.ReadAsync(1.5));
    }
}
