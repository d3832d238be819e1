/*
 * Keeps an in-memory table of activated users, keyed by user id and license UUID, and mirrors its
 * unexpired entries to a semicolon-separated file under the local application data folder. The
 * constructor loads that file once through Init, or creates the folder and an empty file when it
 * is absent. A failure during that load is logged and rethrown. Record adds or replaces one entry
 * and rewrites the whole file, while GetActivatedUsers only filters the table. A static lock
 * guards every access.
 */
using System.Buffers.Text;
using System.Text;
using FENREZA.Licensing.Agent.Mapping;
using FENREZA.Licensing.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Abstractions;
using System.Globalization;

namespace FENREZA.Licensing.Agent.Activation
{
	/// <summary>
	/// Service to record activated users of a license.
	/// An instance of this class is meant to be a singleton.
	/// </summary>
	internal class ActivatedUserRecorder : IActivatedUserRecorder
	{
		private readonly IFileSystem _fileSystem;
		private readonly ILogger<ActivatedUserRecorder> _logger;
		/// <summary>
		/// When false, Record stores "****" in place of the user and domain names, both in memory
		/// and in the file.
		/// </summary>
		private readonly bool _enablePII;
		private const string Separator = ";";
		/// <summary>
		/// The lock is static, so every instance in the process waits on the same lock, and the
		/// file path they share is covered by it.
		/// </summary>
		private static readonly Lock Lock = new Lock();
		private static readonly string FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
															@"\axes4\Licensing Agent";
		/// <summary>
		/// Records compare by value, so the same user id and license UUID always land in one
		/// dictionary slot.
		/// </summary>
		private record UserLicenseTuple(string UserId, string LicenseUuid);
		private readonly Dictionary<UserLicenseTuple, ActivatedUser> _activatedUsers = new();
		private readonly string _filePath = Path.Combine(FolderPath, "activatedUsers.csv");

		public ActivatedUserRecorder(IFileSystem fileSystem, ILogger<ActivatedUserRecorder> logger, IOptions<FeatureOptions> featureOptions)
		{
			_fileSystem = fileSystem;
			_logger = logger;
			_enablePII = featureOptions.Value.EnableLogPII;
			Init();
		}

		/// <summary>
		/// Retrieves the activations user for the given license uuid OR all if none is given.
		/// </summary>
		/// <param name="licenseUuid">The unique identifier of the license.</param>
		/// <returns>Returns the activated users whose activation has not expired.</returns>
		public IReadOnlyList<ActivatedUser> GetActivatedUsers(string licenseUuid)
		{
			using var _ = Lock.EnterScope();
			// An entry with no expiry never counts as expired. For example, an entry expiring at
			// 10:00 UTC is returned at 09:59 and left out at 10:01. Expired entries stay in the
			// dictionary and are only excluded from results and from the file.
			var result = _activatedUsers.Values.Where(x => x.ActivationExpireDate == null || x.ActivationExpireDate >= DateTime.UtcNow);
			// A null, empty or blank UUID skips the license filter, so users of every license are
			// returned.
			if (!string.IsNullOrWhiteSpace(licenseUuid))
			{
				result = result.Where(x => x.LicenseUuid.Equals(licenseUuid, StringComparison.OrdinalIgnoreCase));
			}

			// The collection expression materialises the query while the lock is still held.
			return [.. result];
		}

		/// <summary>
		/// Records an activated user.
		/// </summary>
		public void Record(AgentLicenseActivationRequest activationRequest, LicenseToken token)
		{
			try
			{
				using var _ = Lock.EnterScope();
				// The masked value is what gets stored, so enabling the option later does not
				// bring back the names of earlier entries.
				var usernameReported = _enablePII ? activationRequest.SensitiveAdUser.Username : "****";
				var domainNameReported = _enablePII ? activationRequest.SensitiveAdUser.Domain : "****";
				var activatedUser = new ActivatedUser(token.Uuid, usernameReported, activationRequest.LicenseActivationRequest.ClientInfo.UserId, domainNameReported, token.TokenStartDate, token.TokenExpireDate);
				// Indexer assignment replaces an existing entry for the same user and license, so
				// a repeat activation updates the dates instead of adding a second line.
				_activatedUsers[new UserLicenseTuple(activatedUser.UserId, activatedUser.LicenseUuid)] = activatedUser;
				var sb = new StringBuilder();
				var usersToStore = _activatedUsers.Values.Where(x => x.ActivationExpireDate == null || x.ActivationExpireDate >= DateTime.UtcNow);
				foreach (var activatedUserToStore in usersToStore)
				{
					// The round-trip "O" format is the one Init parses. A null date is written as
					// an empty field, which Init reads back as null.
					var startDate = activatedUserToStore.ActivationStartDate?.ToString("O") ?? string.Empty;
					var endDate = activatedUserToStore.ActivationExpireDate?.ToString("O") ?? string.Empty;
					// The field order must match the indexes Init reads: UUID, user name, user id,
					// domain, start, expiry. Values must not contain the separator, since Init
					// splits on it.
					sb.AppendLine(CultureInfo.InvariantCulture, $"{activatedUserToStore.LicenseUuid}{Separator}{activatedUserToStore.Username}{Separator}{activatedUserToStore.UserId}{Separator}{activatedUserToStore.DomainName}{Separator}{startDate}{Separator}{endDate}");
				}

				// The file is rebuilt from the table on each call rather than appended to, so it
				// holds at most one line per user and license.
				_fileSystem.File.WriteAllText(_filePath, sb.ToString(), encoding: Encoding.UTF8);
			}
			catch (Exception e)
			{
				// The error is logged and not rethrown, so the caller does not see it; by this
				// point the in-memory entry may already have been updated.
				_logger.LogWarning(e, "Could not record the activated user.");
			}
		}

		/// <summary>
		/// Reads the content of the user tracker file, if available.
		/// </summary>
		private void Init()
		{
			try
			{
				using var _ = Lock.EnterScope();
				if (_fileSystem.File.Exists(_filePath))
				{
					var lines = _fileSystem.File.ReadAllLines(_filePath, encoding: Encoding.UTF8);
					foreach (var line in lines)
					{
						if (string.IsNullOrWhiteSpace(line))
						{
							continue;
						}

						// A line with fewer than six fields throws on indexing, and the catch
						// below logs that error and rethrows it.
						var elements = line.Split(Separator, StringSplitOptions.TrimEntries);
						// AdjustToUniversal converts parsed times to UTC so they compare correctly
						// against DateTime.UtcNow in the filters.
						var hasParsedStartDate = DateTime.TryParseExact(elements[4], "O", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var startDate);
						var hasParsedEndDate = DateTime.TryParseExact(elements[5], "O", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var endDate);
						var activatedUser = new ActivatedUser(
						                          licenseUuid: elements[0],
						                          username: elements[1],
						                          userId: elements[2],
						                          domainName: elements[3],
						                          activationStartDate: hasParsedStartDate ? startDate : null,
						                          activationExpireDate: hasParsedEndDate ? endDate : null);
						// A later line for the same user and license overrides an earlier one.
						_activatedUsers[new UserLicenseTuple(activatedUser.UserId, activatedUser.LicenseUuid)] = activatedUser;
					}
				}
				else
				{
					// The folder is created first because File.Create does not create missing
					// directories. The empty using block only disposes the returned stream.
					_fileSystem.Directory.CreateDirectory(FolderPath);
					using (_fileSystem.File.Create(_filePath))
					{
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Could not initialize the {ClassName}", nameof(ActivatedUserRecorder));
				// Rethrowing makes the constructor fail, and with it the resolution of this
				// service.
				throw;
			}
		}
	}
}
