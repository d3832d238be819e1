namespace FENREZA.Licensing.Agent;

/// <summary>
/// Service to provide date and times.
/// </summary>
public interface IDateTimeProvider
{
	/// <summary>
	/// Returns the actual UTC time.
	/// </summary>
	DateTime UtcNow { get; }
}
