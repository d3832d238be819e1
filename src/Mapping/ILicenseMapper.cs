/*
 * Declares the contract for linking module ids to license UUIDs for a given user and for holding
 * that mapping configuration. Its operations fall into three groups: reading the mapping, changing
 * it, and checking an activation request against the current mapping.
 */
using FENREZA.Licensing.Domain;

namespace FENREZA.Licensing.Agent.Mapping;

/// <summary>
/// MapLicense signals a missing license with null rather than an exception, so callers must test
/// for null before using the result.
/// </summary>
public interface ILicenseMapper
{
	/// <summary>
	/// Returns the license UUID that corresponds to the given module id.
	/// </summary>
	/// <param name="moduleId">The id of the module to collect the license UUID for.</param>
	/// <param name="sensitiveUser">The sensitive user object.</param>
	/// <returns>Returns the uuid of a license that corresponds to the module. Returns null if no license is found.</returns>
	string? MapLicense(int moduleId, SensitiveUser sensitiveUser);

	/// <summary>
	/// Returns the module ids that the user may activate.
	/// </summary>
	IEnumerable<ActiveModule> GetAvailableModuleIds(SensitiveUser sensitiveUser);

	/// <summary>
	/// Returns the current configuration of the license mapper.
	/// </summary>
	/// <returns>Returns the configuration.</returns>
	IEnumerable<LicenseMapping> GetConfiguration();

	/// <summary>
	/// Sets the configuration of the license mapper.
	/// </summary>
	void SetConfiguration(List<LicenseMapping> map);

	/// <summary>
	/// Removes all dangling licenses from the configuration.
	/// </summary>
	/// <param name="licenses">The list of available licenses.</param>
	void RemoveUnassignedLicenses(IEnumerable<License> licenses);

	/// <summary>
	/// Updates the mapping with the given top license.
	/// </summary>
	/// <param name="mapping">The mapping.</param>
	void UpdateConfiguration(LicenseMapping mapping);

	/// <summary>
	/// Validates the given license request with the current mapping.
	/// </summary>
	/// <param name="licenseUuid">The license UUID.</param>
	/// <param name="request">The license request.</param>
	/// <returns>Returns true when the given license request is valid.</returns>
	bool ValidateLicenseActivationRequest(string licenseUuid, AgentLicenseActivationRequest request);
}
