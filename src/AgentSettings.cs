namespace FENREZA.Licensing.Agent;

/// <summary>
/// Settings of the agent that an administrator can change.
/// </summary>
public class AgentSettings
{
	public string Name { get; set; } = string.Empty;
}
