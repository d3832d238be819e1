/*
 * Holds one user's activation of one license: the license UUID, user name, user id, domain name
 * and an optional start and expiry time. The parameterless constructor and init-only properties
 * let JSON deserialization create it, with the property names fixed by the attributes. The other
 * constructor fills every field at once.
 */
using System.Text.Json.Serialization;

namespace FENREZA.Licensing.Agent.Activation;

public record ActivatedUser
{
    public ActivatedUser()
    {
    }

    public ActivatedUser(string licenseUuid, string username, string userId, string domainName, DateTime? activationStartDate, DateTime? activationExpireDate)
    {
        LicenseUuid = licenseUuid;
        Username = username;
        UserId = userId;
        DomainName = domainName;
        ActivationStartDate = activationStartDate;
        ActivationExpireDate = activationExpireDate;
    }

    [JsonPropertyName("licenseUuid")]
    public string LicenseUuid { get; init; }

    [JsonPropertyName("username")]
    public string Username { get; init; }

    [JsonPropertyName("userId")]
    public string UserId { get; init; }

    [JsonPropertyName("domainName")]
    public string DomainName { get; init; }

    [JsonPropertyName("activationStartDate")]
    public DateTime? ActivationStartDate { get; init; }

    [JsonPropertyName("activationExpireDate")]
    public DateTime? ActivationExpireDate { get; init; }
}
