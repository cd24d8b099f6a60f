/*
 * Unit tests of the static helpers the connection logic relies on: version comparison, proof and
 * key-agreement checks, the trusted device list, and error descriptions. No connection is
 * involved.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using ConnectCompanion.Core.Protocol;
using ConnectCompanion.Core.Security;
using ConnectCompanion.Core.Server;

namespace ConnectCompanion.Tests;

/// <summary>작업들이 기대는 규칙: 버전 비교, 증명·키 합의, 신뢰 목록, 오류 설명.</summary>
public class RulesTests
{
    /// <summary>
    /// Version parts compare as numbers, so 36 beats 4. A missing part acts as 0, so "1.0" equals
    /// "1.0.0". A suffix after the number is ignored, and null equals the empty string.
    /// </summary>
    [Theory]
    [InlineData("0.9.36", "0.9.4", 1)]
    [InlineData("0.9", "0.9.1", -1)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("1.2.3-beta", "1.2.3", 0)]
    [InlineData(null, "", 0)]
    public void VersionCompat_ComparesPartsAsNumbers(string? a, string? b, int sign)
    {
        Assert.Equal(sign, Math.Sign(VersionCompat.Compare(a, b)));
    }

    [Fact]
    public void PairingCrypto_RefusesOtherProofs_AndNonP256Keys()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var proof = PairingCrypto.Proof(key, "phone", "pc-nonce", "phone-nonce", "dev");
        Assert.True(PairingCrypto.ProofEquals(proof, proof));
        // The role is part of the proof, so a PC proof never matches a phone proof made from the
        // same key and nonces.
        Assert.False(PairingCrypto.ProofEquals(proof, PairingCrypto.Proof(key, "pc", "pc-nonce", "phone-nonce", "dev")));
        Assert.False(PairingCrypto.ProofEquals(proof, "not base64!"));
        Assert.False(PairingCrypto.ProofEquals(proof, null));

        using var p384 = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
        // A valid key on another curve is rejected with CryptographicException, which the pairing
        // handler answers as bad_key.
        Assert.Throws<CryptographicException>(() => PairingCrypto.Agree(Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo())));
    }

    [Fact]
    public void TrustedDeviceStore_ReplacesADeviceThatPairsAgain()
    {
        var id = "phone-" + Guid.NewGuid().ToString("N");
        TrustedDeviceStore.Add(new TrustedDevice { DeviceId = id, Key = Convert.ToBase64String(new byte[] { 1 }) });
        TrustedDeviceStore.Add(new TrustedDevice { DeviceId = id, Key = Convert.ToBase64String(new byte[] { 2 }) });
        Assert.Equal(new byte[] { 2 }, TrustedDeviceStore.KeyFor(id));
        Assert.Null(TrustedDeviceStore.KeyFor(null));
    }

    [Fact]
    public void ErrorCodes_DescribeTheCause()
    {
        var text = ErrorCodes.Describe(new InvalidOperationException("outer", new IOException("inner")));
        // The description gives the exception type and message, then its HRESULT, then each inner
        // exception after an arrow.
        Assert.StartsWith("InvalidOperationException: outer (HRESULT 0x", text);
        Assert.EndsWith(" ← IOException: inner", text);

        Assert.Equal(ErrorCodes.WifiPortInUse, ErrorCodes.DiagnoseWifi(new SocketException((int)SocketError.AddressAlreadyInUse)).Code);
        // Only a port already in use gets its own code; other socket errors fall back to the
        // general listen-failure code.
        Assert.Equal(ErrorCodes.WifiListenFailed, ErrorCodes.DiagnoseWifi(new SocketException((int)SocketError.AccessDenied)).Code);
    }
}
