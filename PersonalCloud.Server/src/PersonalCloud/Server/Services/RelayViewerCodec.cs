/*
 * Derives a 32-byte AES key by hashing the agent token and encrypts the payload under a fresh
 * random 12-byte nonce. Returns the ciphertext with the 16-byte tag appended, plus the nonce, both
 * in base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Encrypts replies for relay viewers with AES-GCM under SHA-256(agent token).
/// </summary>
public static class RelayViewerCodec
{
    public static RelayPairingOfferResponse EncryptRelayResponse(string agentToken, byte[] payload)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(agentToken ?? string.Empty));
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        // The tag follows the ciphertext in one buffer, so a 10-byte payload yields 26 bytes.
        var cipher = new byte[payload.Length + AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(nonce, payload, cipher.AsSpan(0, payload.Length), cipher.AsSpan(payload.Length));
        return new RelayPairingOfferResponse(Convert.ToBase64String(cipher), Convert.ToBase64String(nonce));
    }
}
