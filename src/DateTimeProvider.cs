namespace FENREZA.Licensing.Agent;

/// <summary>
/// Provides the system clock.
/// </summary>
public class DateTimeProvider : IDateTimeProvider
{
	public DateTime UtcNow => DateTime.UtcNow;
}
