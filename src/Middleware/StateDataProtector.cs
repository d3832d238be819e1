/*
 * Wraps another data protector so that each protected payload also carries the callback URI,
 * encrypted with an RSA public key chosen by the configured origin URL. Protect puts a four-byte
 * length and that RSA block in front of the inner protector's output. Unprotect skips the length
 * and the RSA block and returns what the inner protector recovers from the remaining bytes.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace FENREZA.Licensing.Agent.Middleware;

public class StateDataProtector : IDataProtector, IDataProtectionProvider
{
    private readonly IConfiguration _config;

    private readonly string _callbackUri;

    private IDataProtector _innerProtector;

    public StateDataProtector(IConfiguration config, string callbackUri, IDataProtector innerProtector)
    {
        _config = config;
        _callbackUri = callbackUri;
        _innerProtector = innerProtector;
    }

    public IDataProtector CreateProtector(string purpose)
    {
        return new StateDataProtector(_config, _callbackUri, _innerProtector.CreateProtector(purpose));
    }

    public byte[] Protect(byte[] plaintext)
    {
        // OAEP padding is randomized, so this block differs on every call even for the same URI.
        var encryptedCallbackUri = Encrypt(System.Text.Encoding.UTF8.GetBytes(_callbackUri));
        var ciphertext = _innerProtector.Protect(plaintext);
        // BitConverter writes the length in the machine's byte order, and Unprotect reads it back
        // with the same converter.
        var lengthPrefix = BitConverter.GetBytes(encryptedCallbackUri.Length);
        // Layout example: a 256-byte RSA block and a 100-byte inner payload give 4 + 256 + 100 =
        // 360 bytes, with the prefix holding 256.
        var combinedCiphertext = new byte[lengthPrefix.Length + encryptedCallbackUri.Length + ciphertext.Length];

        Buffer.BlockCopy(lengthPrefix, 0, combinedCiphertext, 0, lengthPrefix.Length);
        Buffer.BlockCopy(encryptedCallbackUri, 0, combinedCiphertext, lengthPrefix.Length, encryptedCallbackUri.Length);
        Buffer.BlockCopy(ciphertext, 0, combinedCiphertext, lengthPrefix.Length + encryptedCallbackUri.Length, ciphertext.Length);

        return combinedCiphertext;
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        var encryptedCallbackUriLength = BitConverter.ToInt32(protectedData, 0);
        // In the 360-byte example the prefix reads 256, so the last 360 - 4 - 256 = 100 bytes are
        // copied out and passed to the inner protector.
        var ciphertext = new byte[protectedData.Length - 4  - encryptedCallbackUriLength];

        Buffer.BlockCopy(protectedData, 4 + encryptedCallbackUriLength, ciphertext, 0, ciphertext.Length);

        return _innerProtector.Unprotect(ciphertext);
    }

    private byte[] Encrypt(byte[] plaintext)
    {
        using var rsa = new RSACryptoServiceProvider();
        // The origin URL must equal one of the values below exactly, using a case-sensitive
        // ordinal comparison; any other value throws.
        var baseUrl = _config["origin:url"]!;

        byte[] exponent;
        byte[] modulus;
        if (baseUrl.Equals("https://api.licensing-vendor.example/licensing", StringComparison.Ordinal))
        {
            exponent = Convert.FromBase64String("AQAB");
            modulus = Convert.FromBase64String("x50U7IX55PT+ZgLndTC+EaQV6wXlpxCb9eFLAICed5mB1tfc1KaogEOTsfr6Skm91jTJOA9JfItjqMlGBYjwNO9bDxZKOsoZLo17F70sGKvA3flB0eB9uRED7o1Dr1DEPnxwrWJxl76gdB7A9Dn2NaSkIvP73CPwSBi4MoS837xfqVnbqTV4Kj5beXURRD5c4SpCN3iVZWNRdlH9SXygFzrHSXzwaZV3FRDeMjAMl9t4pKdA0rVmwsFtSFa4rD9kAJlbs0dk/W3hehdcJT1+b0+TOlOa6Nx3lzTfVeEpXktTUWBjNHVSHOzrNQX11gov9GPtqu78J+cl0U/t7zgd5w==");
        }
        else if (baseUrl.Equals("https://api.licensing-vendor.example/test/licensing", StringComparison.Ordinal))
        {
            exponent = Convert.FromBase64String("AQAB");
            modulus = Convert.FromBase64String("oMiaCkEWX6ABhy7t5oL+F4znh9fKlXZc07RoIL2HyDQylhCtBIvfEOgo76Y8QjuraqLIhbUuLvdXu/gnUjz4+aysPssTVEMCH8XRKsD+5SKSrd0TTbBgj4axEvBFyAiAnd9yJlh9+jqBRNgtVLsq65J0ZgA+1jhIUvtCTUurtjX6EmmIHmLWzJvolwQfVGkseEdbLljQ1EX32GLHe+0UL6VInlP9Oul0iUcV58Zqrlxco+V6OG5w0yNGk06MwpYYn9QspnxDA+rR0mNqT5j5cy7vcMwvTMV/aKrvvppCnv6xXjzRXdUsZgdOaX57shYjJu08eOakZqM1l277pGEOmQ==");
        }
        else if (baseUrl.Equals("https://dev-api.licensing-vendor.example/licensing", StringComparison.Ordinal))
        {
            exponent = Convert.FromBase64String("AQAB");
            modulus = Convert.FromBase64String("uA9YULNz163nYqoV4YkcFSiws7/q7fwJ85IcQmqfrgHwYWEGcsINZzjJ1JwW2LKYVY2zbWZa5ZaNieOYMLzETpA62fVTGdlDMqSc9eyyqPsFdbG0zLkc/qdo6nnOKnEQJDTsv+/HJeoRvRtwI1JQMH12XRnZg4UeoKp/8XsJ9uswUqaIo/ZgKCkHarleH+CDMTme0vYJNz8nmbktNec//uZZbqV2PUAsWfhcmOr3l698z/MrU1kB8LKvhqX7TzT4IrgyiRf5yjOSGKbmOJPrSsaygw3Q8koTChZ9h6ox8Wiw2OjEkOw6ZhBbvzsPqKv9ebFHmgkKBbefK90DliC6fQ==");
        }
        else
        {
            throw new Exception("Unknown origin URL.");
        }

        // Model the public key from its parameters: Modulus && Exponent.
        var publicKeyInfo = new RSAParameters
        {
            Modulus = modulus,
            Exponent = exponent
        };

        rsa.ImportParameters(publicKeyInfo);

        // Only public parameters were imported, so this instance can encrypt but not decrypt.
        // Passing true selects OAEP padding, which limits the plaintext to the key size in bytes
        // minus 42, so a longer callback URI makes this call throw.
        return rsa.Encrypt(plaintext, true);
    }
}
