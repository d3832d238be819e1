/*
 * Stand-in for the sign-in provider's signing: one RSA key, made at the first start, which signs
 * the access and ID tokens and the stand-in's agent activation tokens, and checks bearer tokens.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace FENREZA.StandIn;

public class TokenIssuer
{
    private readonly RSA _rsa = RSA.Create();

    private readonly RsaSecurityKey _key;

    private readonly JwtSecurityTokenHandler _handler = new() { MapInboundClaims = false };

    /// <summary>
    /// The key is kept in keyFile, so tokens issued before a restart stay valid.
    /// </summary>
    public TokenIssuer(string keyFile)
    {
        if (File.Exists(keyFile))
            _rsa.ImportFromPem(File.ReadAllText(keyFile));
        else
            File.WriteAllText(keyFile, _rsa.ExportRSAPrivateKeyPem());
        _key = new RsaSecurityKey(_rsa) { KeyId = Convert.ToHexString(SHA256.HashData(_rsa.ExportRSAPublicKey()))[..16] };
    }

    public static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

    public string Create(string issuer, string subject, string audience, IDictionary<string, string?> claims)
    {
        var all = claims.Where(c => c.Value != null).Select(c => new Claim(c.Key, c.Value!)).Append(new Claim("sub", subject))
            .Append(new Claim("iat", EpochTime.GetIntDate(DateTime.UtcNow).ToString(), ClaimValueTypes.Integer64));
        var token = new JwtSecurityToken(issuer, audience, all, DateTime.UtcNow, DateTime.UtcNow.AddHours(1),
            new SigningCredentials(_key, SecurityAlgorithms.RsaSha256));
        return _handler.WriteToken(token);
    }

    /// <summary>
    /// The subject of the request's bearer token, or null when it has none that this issuer
    /// signed and that is still valid.
    /// </summary>
    public string? Subject(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;

        try
        {
            var principal = _handler.ValidateToken(header["Bearer ".Length..], new TokenValidationParameters
            {
                ValidIssuer = Issuer(request),
                ValidateAudience = false,
                IssuerSigningKey = _key,
            }, out _);
            return principal.FindFirst("sub")?.Value;
        }
        catch (Exception e) when (e is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }

    public object Jwk()
    {
        var parameters = _rsa.ExportParameters(false);
        return new
        {
            kty = "RSA",
            use = "sig",
            alg = "RS256",
            kid = _key.KeyId,
            n = Base64UrlEncoder.Encode(parameters.Modulus),
            e = Base64UrlEncoder.Encode(parameters.Exponent),
        };
    }

    public string SignHash(byte[] hash) =>
        Convert.ToBase64String(_rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
}
