namespace FENREZA.Licensing.Agent;

/// <summary>
/// What the agent received on activation: its account, user and agent ids and the client
/// credentials it signs in with.
/// </summary>
public class AgentCredentials
{
	public string AccountUuid { get; set; } = string.Empty;

	public string AccountUserId { get; set; } = string.Empty;

	public string AgentId { get; set; } = string.Empty;

	public string ClientId { get; set; } = string.Empty;

	public string ClientSecret { get; set; } = string.Empty;
}
