/*
 * Plays the phone side of the protocol for tests. It opens a real loopback TCP connection, hands
 * the accepted server end to the handler as the program does, and then writes and reads one JSON
 * object per line. It keeps the state a real phone would: its device id, its own nonce, the PC
 * nonce from the last hello_ack, and the key from the last successful pairing. Auth proofs are
 * therefore computed independently of the handler.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ConnectCompanion.Core.Security;
using ConnectCompanion.Core.Server;

namespace ConnectCompanion.Tests;

/// <summary>테스트 속 폰: 루프백 TCP로 핸들러에 붙어 줄 단위 JSON을 주고받고, P-256 키 합의와 증명을 직접 합니다.</summary>
sealed class Phone : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    /// <summary>
    /// A read that timed out is kept here and awaited by the next ReadAsync, so a late line is
    /// neither lost nor read twice.
    /// </summary>
    private Task<string?>? _pending;

    private Phone(TcpClient client, string deviceId)
    {
        _client = client;
        _reader = new StreamReader(client.GetStream());
        _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        DeviceId = deviceId;
    }

    public string DeviceId { get; }
    public string PhoneNonce { get; } = PairingCrypto.NewNonce();
    public string? PcNonce { get; private set; }
    /// <summary>
    /// Replaced only when a pair_result reports success.
    /// </summary>
    public byte[] Key { get; set; } = new byte[32];

    /// <summary>프로그램이 하듯 받은 연결(TcpClient가 주인)을 HandleClientAsync에 넘깁니다.</summary>
    public static async Task<Phone> ConnectAsync(ConnectProtocolHandler handler, string? deviceId = null)
    {
        // Port 0 lets the system pick a free port; the listener is stopped after its single
        // accept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        _ = handler.HandleClientAsync(server.GetStream(), server.Client.RemoteEndPoint!.ToString()!, "Wi-Fi", CancellationToken.None, server);
        return new Phone(client, deviceId ?? "phone-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>연결·인사·등록(승인하는 핸들러)·인증까지 마친 폰.</summary>
    public static async Task<Phone> AuthenticatedAsync(ConnectProtocolHandler handler)
    {
        var phone = await ConnectAsync(handler);
        await phone.HelloAsync();
        await phone.PairAsync();
        Assert.True((await phone.AuthAsync()).GetProperty("ok").GetBoolean());
        return phone;
    }

    /// <summary>
    /// Strings are sent as raw lines, which lets tests send malformed JSON; any other object is
    /// serialized.
    /// </summary>
    public Task SendAsync(object message) =>
        _writer.WriteLineAsync(message as string ?? JsonSerializer.Serialize(message));

    /// <summary>다음 줄, 연결이 닫혔으면 null, 시간 안에 오지 않으면 TimeoutException.</summary>
    public async Task<JsonElement?> ReadAsync(double seconds = 5)
    {
        _pending ??= _reader.ReadLineAsync();
        var line = await _pending.WaitAsync(TimeSpan.FromSeconds(seconds));
        _pending = null;
        // A null line means the handler closed the connection.
        return line is null ? null : JsonDocument.Parse(line).RootElement;
    }

    public async Task<JsonElement> AskAsync(object message)
    {
        await SendAsync(message);
        return (await ReadAsync())!.Value;
    }

    public async Task<JsonElement> HelloAsync(string appVersion = "1.0.0", string? minPcVersion = null)
    {
        var ack = await AskAsync(new { type = "hello", appVersion, minPcVersion, deviceId = DeviceId, deviceName = "Test phone", phoneNonce = PhoneNonce });
        // Each hello replaces the PC nonce, so proofs must be computed after the latest hello.
        PcNonce = ack.Text("pcNonce");
        return ack;
    }

    /// <summary>폰 쪽 ECDH로 키와 확인 코드를 계산하고 pair_result를 돌려줍니다. 성공하면 키를 간직합니다.</summary>
    public async Task<(string Code, JsonElement Result)> PairAsync()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var spki = ecdh.ExportSubjectPublicKeyInfo();
        var pcSpki = Convert.FromBase64String((await AskAsync(new { type = "pair_request", publicKey = Convert.ToBase64String(spki) })).Text("pcPublicKey"));
        using var pc = ECDiffieHellman.Create();
        pc.ImportSubjectPublicKeyInfo(pcSpki, out _);
        // Derives the key from the raw ECDH secret and both public keys, as the PC side does. The
        // confirmation code can then be compared with what the approver was shown.
        var key = PairingCrypto.DeriveKey(ecdh.DeriveRawSecretAgreement(pc.PublicKey), spki, pcSpki);
        // The pair_result follows the pair_key only once the approver has answered.
        var result = (await ReadAsync())!.Value;
        if (result.GetProperty("ok").GetBoolean()) Key = key;
        return (PairingCrypto.ConfirmationCode(key), result);
    }

    public string Proof(string role) => PairingCrypto.Proof(Key, role, PcNonce!, PhoneNonce, DeviceId);

    public Task<JsonElement> AuthAsync(string? proof = null) =>
        AskAsync(new { type = "auth", deviceId = DeviceId, proof = proof ?? Proof("phone") });

    public void Dispose() => _client.Dispose();
}

static class JsonElementExtensions
{
    public static string Text(this JsonElement e, string name) => e.GetProperty(name).GetString()!;
}
