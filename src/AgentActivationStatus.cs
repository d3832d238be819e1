using FENREZA.Licensing.Domain;

namespace FENREZA.Licensing.Agent;

/// <summary>
/// Answer of the admin status request; only Activated is set while the agent is not activated.
/// </summary>
public class AgentActivationStatus
{
	public bool Activated { get; set; }

	public Account? Account { get; set; }

	public AgentSettings? Settings { get; set; }

	public string? Version { get; set; }
}
