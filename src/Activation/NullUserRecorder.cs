/*
 * Implements IActivatedUserRecorder without storing anything: Record ignores its arguments, and
 * GetActivatedUsers returns an empty list for any license UUID.
 */
using FENREZA.Licensing.Domain;

namespace FENREZA.Licensing.Agent.Activation
{
	/// <summary>
	/// Service to record activated users of a license.
	/// An instance of this class is meant to be a singleton.
	/// </summary>
	internal class NullUserRecorder : IActivatedUserRecorder
	{
		public void Record(AgentLicenseActivationRequest activationRequest, LicenseToken token)
		{
			// Don't do anything here.
		}

		public IReadOnlyList<ActivatedUser> GetActivatedUsers(string licenseUuid)
		{
			return [];
		}
	}
}
