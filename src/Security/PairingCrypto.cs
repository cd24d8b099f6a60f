/*
 * Pairing key agreement: Agree runs P-256 ECDH between the phone's Base64 SPKI public key and a
 * fresh PC key, hashes the raw secret with both public keys into a 32-byte key through DeriveKey,
 * and returns that key with a six-digit code from ConfirmationCode. Proof then HMACs the role,
 * both nonces and the device id with that key, and ProofEquals compares two proofs in constant
 * time.
 */
using System.Security.Cryptography;
using System.Text;

namespace ConnectCompanion.Core.Security;
public static class PairingCrypto
{
    public static string NewNonce()
    {
        // Sixteen random bytes encode to a 24-character Base64 string ending in "==".
        var b = new byte[16]; RandomNumberGenerator.Fill(b); return Convert.ToBase64String(b);
    }
    public static byte[] DeriveKey(byte[] sharedSecret, byte[] phonePublicSpki, byte[] pcPublicSpki)
    {
        using var sha = SHA256.Create();
        var label = Encoding.ASCII.GetBytes("connect-pair-v1");
        // The input order is label, secret, phone key, then PC key; both sides must concatenate in
        // this order to get the same key.
        var data = new byte[label.Length + sharedSecret.Length + phonePublicSpki.Length + pcPublicSpki.Length];
        int o = 0;
        Buffer.BlockCopy(label, 0, data, o, label.Length); o += label.Length;
        Buffer.BlockCopy(sharedSecret, 0, data, o, sharedSecret.Length); o += sharedSecret.Length;
        Buffer.BlockCopy(phonePublicSpki, 0, data, o, phonePublicSpki.Length); o += phonePublicSpki.Length;
        Buffer.BlockCopy(pcPublicSpki, 0, data, o, pcPublicSpki.Length);
        return sha.ComputeHash(data);
    }
    public static string ConfirmationCode(byte[] key)
    {
        using var sha = SHA256.Create();
        var label = Encoding.ASCII.GetBytes("connect-sas-v1");
        var data = new byte[label.Length + key.Length];
        Buffer.BlockCopy(label, 0, data, 0, label.Length);
        Buffer.BlockCopy(key, 0, data, label.Length, key.Length);
        var h = sha.ComputeHash(data);
        // The first four hash bytes form a big-endian integer reduced modulo 1,000,000; for
        // example bytes 00 0F 42 41 give 1,000,001, which becomes "000001" after D6 zero-padding.
        uint n = ((uint)(h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3])) % 1000000;
        return n.ToString("D6");
    }
    public static string Proof(byte[] key, string role, string pcNonce, string phoneNonce, string deviceId)
    {
        using var hmac = new HMACSHA256(key);
        // Both sides must build this exact string, with the same field order and separators, for
        // the MACs to match.
        var msg = Encoding.UTF8.GetBytes($"{role}|{pcNonce}|{phoneNonce}|{deviceId}");
        return Convert.ToBase64String(hmac.ComputeHash(msg));
    }
    public static bool ProofEquals(string expectedB64, string? actualB64)
    {
        if (actualB64 == null) return false;
        try
        {
            var e = Convert.FromBase64String(expectedB64);
            var a = Convert.FromBase64String(actualB64);
            // Null or non-Base64 input yields false, and FixedTimeEquals also returns false when
            // the decoded lengths differ.
            return CryptographicOperations.FixedTimeEquals(e, a);
        }
        catch (FormatException) { return false; }
    }
    public static (byte[] Key, string Code, string PcPublicB64) Agree(string phonePublicB64)
    {
        var phoneSpki = Convert.FromBase64String(phonePublicB64);
        using var pc = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var phone = ECDiffieHellman.Create();
        phone.ImportSubjectPublicKeyInfo(phoneSpki, out _);
        if (phone.KeySize != 256) throw new CryptographicException("P-256 공개키가 아님");
        var pcSpki = pc.ExportSubjectPublicKeyInfo();
        var shared = pc.DeriveRawSecretAgreement(phone.PublicKey);
        var key = DeriveKey(shared, phoneSpki, pcSpki);
        CryptographicOperations.ZeroMemory(shared);
        return (key, ConfirmationCode(key), Convert.ToBase64String(pcSpki));
    }
}
