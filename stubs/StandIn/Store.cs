/*
 * Stand-in for the data of the sign-in provider, the identity service and the licensing server:
 * the users, accounts, licenses and agents read from seed.json, and what the requests change,
 * kept in memory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FENREZA.Licensing.Domain;

namespace FENREZA.StandIn;

public class Store
{
    public List<SeedUser> Users { get; set; } = [];

    public List<SeedAccount> Accounts { get; set; } = [];

    private readonly Dictionary<string, AuthorizationCode> _codes = [];

    public static Store Load(string path) =>
        JsonSerializer.Deserialize<Store>(File.ReadAllText(path), JsonSerializerOptions.Web)!;

    public SeedUser? User(string id) => Users.Find(u => u.Id == id);

    public SeedAccount? Account(string uuid) => Accounts.Find(a => a.Uuid == uuid);

    public SeedAgent? AgentByClient(string? clientId) => Accounts.SelectMany(a => a.Agents).FirstOrDefault(a => a.ClientId == clientId);

    public SeedAccount? AccountOfAgent(SeedAgent agent) => Accounts.Find(a => a.Agents.Contains(agent));

    public string AddCode(AuthorizationCode code)
    {
        var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _codes[value] = code;
        return value;
    }

    /// <summary>
    /// A code can be redeemed once.
    /// </summary>
    public AuthorizationCode? TakeCode(string? value) => value != null && _codes.Remove(value, out var code) ? code : null;
}

public record AuthorizationCode(string UserId, string ClientId, string RedirectUri, string? Nonce, string? CodeChallenge, string? Audience);

public class SeedUser
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}

public class SeedAccount
{
    public string Uuid { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public List<string> Admins { get; set; } = [];

    public List<string> Users { get; set; } = [];

    public List<License> Licenses { get; set; } = [];

    public List<SeedAgent> Agents { get; set; } = [];

    /// <summary>
    /// License UUID to the ids of the users who activated it.
    /// </summary>
    public Dictionary<string, HashSet<string>> ActivatedUsers { get; } = [];

    public Account ToAccount() => new() { Uuid = Uuid, Name = Name, Type = Type };
}

public class SeedAgent
{
    public string AgentId { get; set; } = string.Empty;

    public string AccountUserId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string ClientSecret { get; set; } = string.Empty;
}
