using Org.BouncyCastle.Math.EC.Rfc8032;

namespace PS5Translator.Core.Security;

/// <summary>
/// Ed25519 (RFC 8032) detached-signature check, through BouncyCastle.
/// </summary>
public static class EdwardsCurve
{
    /// <summary>
    /// True only for a 32-byte public key and a 64-byte signature that verifies over the whole
    /// message. Malformed input gives false, never an exception.
    /// </summary>
    public static bool A(ReadOnlySpan<byte> publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != Ed25519.PublicKeySize || signature is null || signature.Length != Ed25519.SignatureSize || message is null)
        {
            return false;
        }
        try
        {
            return Ed25519.Verify(signature, 0, publicKey.ToArray(), 0, message, 0, message.Length);
        }
        catch
        {
            return false;
        }
    }
}
