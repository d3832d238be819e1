namespace FENREZA.Licensing.Agent;

/// <summary>
/// Body of the admin activation request: the account to activate the agent for and its name.
/// </summary>
public class AgentActivationRequestLocal
{
	public string? AccountUuid { get; set; }

	public string? Name { get; set; }
}
