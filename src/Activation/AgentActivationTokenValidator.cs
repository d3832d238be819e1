/*
 * Checks that an activation token was signed by the RSA key belonging to its origin. ValidateToken
 * turns any exception into false, so a malformed Base64 signature, an unknown origin or a key
 * import error all count as an invalid token rather than an error. ValidateSignature hashes the
 * token with TokenHashCalculator. It then verifies the Base64 signature over that hash with
 * SHA-256 and PKCS#1 padding, using the public key that GetPublicKey picks for the origin.
 */
using System.Security.Cryptography;
using FENREZA.Licensing.Domain;
using FENREZA.Licensing.Common;

namespace FENREZA.Licensing.Agent.Activation;

internal class AgentActivationTokenValidator
{
	public static bool ValidateToken(AgentActivationToken activationToken, string originUrl)
	{
		try
		{
			if (!ValidateSignature(activationToken, originUrl))
			{
				return false;
			}
		}
		catch (Exception)
		{
			return false;
		}

		return true;
	}

	private static bool ValidateSignature(AgentActivationToken activationToken, string originUrl)
	{
		// The hash must be computed the same way the signer computed it, because VerifyHash checks
		// the signature against this digest and not against the token itself.
		var hash = TokenHashCalculator.CalculateAgentActivationTokenHash(activationToken);

		var signature = Convert.FromBase64String(activationToken.Signature);

		using var rsa = RSA.Create();
		// Each key string is Base64 of a SubjectPublicKeyInfo structure. The out value, the number
		// of bytes read, is not needed.
		rsa.ImportSubjectPublicKeyInfo(GetPublicKey(originUrl), out _);
		var result = rsa.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		return result;
	}

	private static byte[] GetPublicKey(string originUrl)
	{
		const string publicKeyDev =
			@"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAuaz1c0PKN/IMrtg7UVaSjHnKDnoEKWGqH/yh9CEH00Twm4qfQfjzDwB/C4ImpaumYNOysRzsl2y0/0/T8MO6A5kS/K7moEkCtnSvjU+3v7tYrnPQlQwLhOAmDs5n7KmL/9Ys6rKiDSxIsvZyFUq0xZ0w7vcsEzl0WAz6QzrLaLL2HdON8QVV3nd4BT50NXZGxB4bErnq1xXZSOFWP1gDSkqkmH60V9KLchVE4NA3y3AClGABwcK3C2FPFIx70gyccDmqhvf/z+srh3s9uPXnyOetTFdWaxAgliE8UYFlXFB+2iMe0qMnMfCQPD9fULPEm1a2fj58OgbhvfiSv+/grQIDAQAB";
		const string publicKeyTest =
			@"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAuEPTatnA6iBi5PwqKhRkroIzBBljjvkKvxtlNBUhaA4o5Hilo7lBq/iRSza2VQqI88nCssQKxoD/w61yyTXfKoTdkA4bitcazk8D7PuUq+kqi/CUTpOiGN/tJoPrLNf3x/WF/iVYSxHcZ5hbZvLAK5KGgr8IB7hYhB6vieJ6C0EtRBvV7nvleqC5nsCcwCzzcWHuKi+G88I2bcXdKA8nIGnzUSpxPHLXfOND2mXP8uN2uL6XvwEX/aU2Wu6aaQdEAcL/0+QqaDAaz3gyjdOyZ19bBUnDG1ZDR8wTTMXUOTLvhhYGX06xsLqw+9BaBps5TMHPB8BiDi4JFp/FVjFacwIDAQAB";
		const string publicKeyProd =
			@"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAz1aR78+poymH/ZMvOyrxDvuIawsGxARGaQd5Rb0rsrU0cDvXBM75rqF3DYOFvxCFSsVb9oWigzc5/ycr/m3za3YF8nlnXXgZBBgWeMhV0htZbr4V0vaNf8XFy4Mzca6xj1C11ijSjrO7EioeGl4NqXtneCM+k5CeJPFQNivo42iL5sZaJWtT4/NwtpKoMYwulY41efMOhM0wdViKasxN8IUAExJGwvfMO5W079Of4WWw9rp1gKX3V2ue64VPPUzJCaom+Huu1THZ3nukZ6F/2z8pi9zJNYt3LeHoqrsBz+c5bHUspZeeNeb5rp+I5T0VHjVIkJSLRhbfhRfqoa2DfwIDAQAB";

		// Origins are matched exactly, ignoring only case; a trailing slash or any other variation
		// falls through to the exception.
		if (originUrl.Equals("https://api.evteto.example/licensing", StringComparison.OrdinalIgnoreCase))
		{
			return Convert.FromBase64String(publicKeyProd);
		}

		if (originUrl.Equals("https://api.evteto.example/test/licensing", StringComparison.OrdinalIgnoreCase))
		{
			return Convert.FromBase64String(publicKeyTest);
		}

		if (originUrl.Equals("https://dev-api.evteto.example/licensing", StringComparison.OrdinalIgnoreCase))
		{
			return Convert.FromBase64String(publicKeyDev);
		}

		// ValidateToken catches this exception and reports the token as invalid.
		throw new Exception("Unknown origin URL.");
	}
}
