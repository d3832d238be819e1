/*
 * Replacement for a library that is not available: the hashing and decryption the agent's
 * activation uses.
 */
using System.Security.Cryptography;
using System.Text;
using FENREZA.Licensing.Domain;

namespace FENREZA.Licensing.Common;

public static class TokenHashCalculator
{
    /// <summary>
    /// SHA-256 over the token's fields except the signature, one per line.
    /// </summary>
    public static byte[] CalculateAgentActivationTokenHash(AgentActivationToken token)
    {
        var text = string.Join("\n", Convert.ToBase64String(token.PublicKey ?? []), token.AccountUuid,
            token.AccountUserId, token.AgentId, token.ClientId, token.ClientSecret);
        return SHA256.HashData(Encoding.UTF8.GetBytes(text));
    }
}

/// <summary>
/// AES-CBC with the given key; a cipher text is the Base64 of a 16-byte IV followed by the
/// encrypted bytes.
/// </summary>
public sealed class AesCrypt : IDisposable
{
    private readonly Aes _aes;

    public AesCrypt(byte[] key)
    {
        _aes = Aes.Create();
        _aes.Key = key;
    }

    public Task<string> DecryptString(string cipherText)
    {
        var data = Convert.FromBase64String(cipherText);
        var plain = _aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        return Task.FromResult(Encoding.UTF8.GetString(plain));
    }

    public void Dispose() => _aes.Dispose();
}
