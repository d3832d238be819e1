using FENREZA.Licensing.Domain;

namespace FENREZA.Licensing.Agent.Activation
{
	/// <summary>
	/// Service to record activated users of a license.
	/// </summary>
	public interface IActivatedUserRecorder
	{
		/// <summary>
		/// Records an activated user.
		/// </summary>
		void Record(AgentLicenseActivationRequest activationRequest, LicenseToken token);

		/// <summary>
		/// Retrieves the activations user for the given license uuid OR all if none is given.
		/// </summary>
		/// <param name="licenseUuid">The unique identifier of the license.</param>
		/// <returns>Returns the activated users whose activation has not expired.</returns>
		IReadOnlyList<ActivatedUser> GetActivatedUsers(string licenseUuid);
	}
}
