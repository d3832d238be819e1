/*
 * Replacement for a library that is not available: the licensing domain types the agent uses,
 * written from the agent's callers.
 */
namespace FENREZA.Licensing.Domain;

/// <summary>
/// Which users and domains may use which modules of one license.
/// </summary>
public class LicenseMapping
{
    public string Uuid { get; set; }

    public List<int> Modules { get; set; } = [];

    public List<UserMapping> Users { get; set; } = [];

    public List<DomainMapping> Domains { get; set; } = [];
}

public class UserMapping
{
    /// <summary>
    /// The user as "name@domain".
    /// </summary>
    public string User { get; set; }

    public List<int> Modules { get; set; } = [];
}

public class DomainMapping
{
    /// <summary>
    /// The domain, or "*.domain" for all of its subdomains.
    /// </summary>
    public string Domain { get; set; }

    public List<int> Modules { get; set; } = [];
}

/// <summary>
/// A user of the directory as the client application sends it.
/// </summary>
public class SensitiveAdUserProfile
{
    public string Username { get; set; }

    public string Domain { get; set; }

    public override string ToString() => new SensitiveUser(Username, Domain).ToString();
}

/// <summary>
/// A directory user whose names are only written to logs when PII logging is enabled.
/// </summary>
public class SensitiveUser
{
    public SensitiveUser(string username, string domainName)
    {
        Username = username;
        DomainName = domainName;
    }

    public string Username { get; }

    public string DomainName { get; }

    public override string ToString() => DomainFeatureManager.EnableLogPII ? $"{Username}@{DomainName}" : "****@****";
}

public static class DomainFeatureManager
{
    public static bool EnableLogPII { get; set; }
}

public static class StringExtensions
{
    /// <summary>
    /// Removes line breaks, so a value cannot start a forged log line.
    /// </summary>
    public static string ToLogSafeString(this string value) => value?.Replace("\r", string.Empty).Replace("\n", string.Empty);
}

public class AgentLicenseActivationRequest
{
    public SensitiveAdUserProfile SensitiveAdUser { get; set; }

    public LicenseActivationRequest LicenseActivationRequest { get; set; }
}

public class LicenseActivationRequest
{
    public List<int> Modules { get; set; } = [];

    public ClientInfo ClientInfo { get; set; }
}

public class ClientInfo
{
    public string UserId { get; set; }
}

/// <summary>
/// Grants the requested modules of a license from TokenStartDate until TokenExpireDate.
/// </summary>
public class LicenseToken
{
    public string Uuid { get; set; }

    public List<int> Modules { get; set; } = [];

    public DateTime? TokenStartDate { get; set; }

    public DateTime? TokenExpireDate { get; set; }
}

public class License
{
    public string Uuid { get; set; }

    public string Name { get; set; }

    public List<int> Modules { get; set; } = [];
}

public class Account
{
    public string Uuid { get; set; }

    public string Name { get; set; }

    public string Type { get; set; }
}

public class ActiveModule
{
    public string LicenseUuid { get; set; }

    public int ModuleId { get; set; }

    public string AccountUuid { get; set; }
}

public class AgentActivationRequest
{
    public byte[] PublicKey { get; set; }

    public string Name { get; set; }

    public int Version { get; set; }
}

/// <summary>
/// The licensing server's answer to an agent activation. ClientId and ClientSecret are encrypted
/// with the key both sides derive from PublicKey; Signature covers every other field.
/// </summary>
public class AgentActivationToken
{
    public byte[] PublicKey { get; set; }

    public string AccountUuid { get; set; }

    public string AccountUserId { get; set; }

    public string AgentId { get; set; }

    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public string Signature { get; set; }
}

public class AgentPatch
{
    public string Name { get; set; }
}
