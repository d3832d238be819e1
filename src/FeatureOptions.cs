namespace FENREZA.Licensing.Agent;

/// <summary>
/// Feature flags bound from the "Features" configuration section.
/// </summary>
public class FeatureOptions
{
	public bool EnableActivatedUserMapping { get; set; }

	public bool EnableLogPII { get; set; }
}
