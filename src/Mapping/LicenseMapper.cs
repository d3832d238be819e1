/*
 * Keeps the assignments of users and domains to licenses and modules, stored as a JSON list in a
 * per-agent folder under the local application data directory. The list lives in _map, keyed by
 * lowercased license UUID. Every change rebuilds two lookup caches, one by user and one by domain,
 * and then writes the whole list back to disk. GetAvailableModuleIds reads the caches, while
 * MapLicense and ValidateLicenseActivationRequest walk _map directly, so the caches must be
 * rebuilt after any change to _map.
 */
using System.IO.Abstractions;
using System.Text.Json;
using FENREZA.Licensing.Domain;

namespace FENREZA.Licensing.Agent.Mapping;

public class LicenseMapper : ILicenseMapper
{
    private readonly IFileSystem _fileSystem;

    private readonly ILogger<LicenseMapper> _logger;

    private readonly string _path;

    /// <summary>
    /// Source of truth for all lookups and for Save; keys are always the lowercased UUID, so
    /// callers must lowercase before looking up.
    /// </summary>
    private Dictionary<string, LicenseMapping> _map;

    /// <summary>
    /// Derived by UpdateMappingCache: the lowercased user string as stored in each user mapping,
    /// then the lowercased license UUID, then the set of module ids.
    /// </summary>
    private Dictionary<string, Dictionary<string, HashSet<int>>> _mappingByUser = [];

    /// <summary>
    /// Same shape as _mappingByUser, keyed by the lowercased domain string exactly as written,
    /// including any wildcard.
    /// </summary>
    private Dictionary<string, Dictionary<string, HashSet<int>>> _mappingByDomain = [];

    /// <summary>
    /// Used only for reading; Save serializes with default options, and case-insensitive reading
    /// still loads those property names.
    /// </summary>
    private readonly JsonSerializerOptions _licenseMappingJsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public LicenseMapper(IConfiguration configuration, IFileSystem fileSystem, ILogger<LicenseMapper> logger)
    {
        var basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evteto",
            "Licensing Agent"
        );
        // The agent UUID gives each agent its own mapping file; the path is fixed here for the
        // mapper's lifetime.
        var uuid = configuration["agent:uuid"];

        basePath = Path.Combine(basePath, uuid!);

        _path = Path.Combine(
            basePath,
            "licenseMapping.json"
        );
        _fileSystem = fileSystem;
        _logger = logger;

        _map = [];

        if (_fileSystem.File.Exists(_path))
        {
            var json = _fileSystem.File.ReadAllText(_path);
            var map = JsonSerializer.Deserialize<List<LicenseMapping>>(json, _licenseMappingJsonSerializerOptions)!;

            foreach (var licenseMapping in map)
            {
                // Add throws if two entries share a UUID that differs only in case, whereas
                // SetConfiguration lets the last one win.
                _map.Add(licenseMapping.Uuid.ToLowerInvariant(), licenseMapping);
            }

            // create mapping cache
            UpdateMappingCache(_map);
        }
    }

    public IEnumerable<ActiveModule> GetAvailableModuleIds(SensitiveUser sensitiveUser)
    {
        Dictionary<string, HashSet<int>> mappedModulesByLicense = [];

        // get by username and domain name mapping
        if (sensitiveUser.Username != null && sensitiveUser.DomainName != null)
        {
            // User keys take the form "user@domain", so "Alice" in "CORP" looks up "alice@corp".
            var username = sensitiveUser.Username.ToLowerInvariant() + "@" + sensitiveUser.DomainName.ToLowerInvariant();

            if (_mappingByUser.TryGetValue(username, out var data))
            {
                foreach (var licenseUuid in data.Keys)
                {
                    if (!mappedModulesByLicense.TryGetValue(licenseUuid.ToLowerInvariant(), out var modules))
                    {
                        modules = [];
                        mappedModulesByLicense.Add(licenseUuid.ToLowerInvariant(), modules);
                    }

                    foreach (var moduleId in data[licenseUuid.ToLowerInvariant()])
                    {
                        modules.Add(moduleId);
                    }
                }
            }
        }

        // get by domain mapping
        if (sensitiveUser.DomainName != null && _mappingByDomain.TryGetValue(sensitiveUser.DomainName.ToLowerInvariant(), out var moduleMappingByLicenseUuid))
        {
            foreach (var licenseUuid in moduleMappingByLicenseUuid.Keys)
            {
                if (!mappedModulesByLicense.TryGetValue(licenseUuid.ToLowerInvariant(), out var modules))
                {
                    modules = [];
                    mappedModulesByLicense.Add(licenseUuid.ToLowerInvariant(), modules);
                }

                foreach (var moduleId in moduleMappingByLicenseUuid[licenseUuid.ToLowerInvariant()])
                {
                    modules.Add(moduleId);
                }
            }
        }

        // User and domain modules merge per license in a HashSet. If "alice@corp" grants license L
        // modules {1,2} and domain "corp" grants {2,3}, the result holds three entries for L: 1, 2
        // and 3.
        List<ActiveModule> modulesResult = [];
        foreach (var licenseUuid in mappedModulesByLicense.Keys)
        {
            foreach (var moduleId in mappedModulesByLicense[licenseUuid.ToLowerInvariant()])
            {
                modulesResult.Add(new ActiveModule
                {
                    LicenseUuid = licenseUuid.ToLowerInvariant(),
                    ModuleId = moduleId,
                    AccountUuid = null
                });
            }
        }

        return modulesResult;
    }

    /// <summary>
    /// Returns the UUID of the first license in _map that lists the module and either names the
    /// user with that module or has a matching domain entry with that module. A license's user
    /// entries are checked before its domain entries. Returns null when nothing matches.
    /// DomainName must not be null.
    /// </summary>
    public string? MapLicense(int moduleId, SensitiveUser sensitiveUser)
    {
        var user = $"{sensitiveUser.Username.ToLowerInvariant()}@{sensitiveUser.DomainName!.ToLowerInvariant()}";

        foreach (var licenseMapping in _map.Values)
        {
            // Licenses are visited in dictionary enumeration order, so when several qualify, that
            // order decides which one is returned.
            if (licenseMapping.Modules.Contains(moduleId))
            {
                foreach (var userMapping in licenseMapping.Users)
                {
                    if (userMapping.User.ToLowerInvariant().Equals(user.ToLowerInvariant(), StringComparison.Ordinal) && userMapping.Modules.Contains(moduleId))
                    {
                        _logger.LogInformation("User '{User}' mapped to license '{Uuid}'", sensitiveUser, licenseMapping.Uuid);

                        return licenseMapping.Uuid;
                    }
                }

                foreach (var domainMapping in licenseMapping.Domains)
                {
                    if (DomainIsMatch(sensitiveUser.DomainName.ToLowerInvariant(), domainMapping.Domain.ToLowerInvariant()) && domainMapping.Modules.Contains(moduleId))
                    {
                        _logger.LogInformation("Domain of user '{User}' mapped to license '{Uuid}'", sensitiveUser, licenseMapping.Uuid);

                        return licenseMapping.Uuid;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Approves only when every requested module maps through MapLicense to the given license UUID,
    /// compared case-insensitively. An empty module list, or any module that maps elsewhere or
    /// nowhere, returns false.
    /// </summary>
    public bool ValidateLicenseActivationRequest(string licenseUuid, AgentLicenseActivationRequest request)
    {
        var user = new SensitiveUser(request.SensitiveAdUser.Username.ToLowerInvariant(), request.SensitiveAdUser.Domain.ToLowerInvariant());

        if (!request.LicenseActivationRequest.Modules.Any())
        {
            return false;
        }

        foreach (var moduleId in request.LicenseActivationRequest.Modules)
        {
            var targetUuid = MapLicense(moduleId, user);

            if (!licenseUuid.ToLowerInvariant().Equals(targetUuid?.ToLowerInvariant(), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public IEnumerable<LicenseMapping> GetConfiguration()
    {
        return _map.Values;
    }

    /// <summary>
    /// Replaces every mapping; entries whose UUIDs differ only in case overwrite each other, with
    /// the last in the list winning.
    /// </summary>
    public void SetConfiguration(List<LicenseMapping> map)
    {
        _map.Clear();

        foreach (var licenseMapping in map)
        {
            _map[licenseMapping.Uuid.ToLowerInvariant()] = licenseMapping;
        }

        UpdateMappingCache(_map);

        Save();
    }

    /// <summary>
    /// Keeps only the mappings whose UUID appears in licenses. An empty sequence clears every
    /// mapping and saves an empty list, and a license listed twice makes Add throw.
    /// </summary>
    public void RemoveUnassignedLicenses(IEnumerable<License> licenses)
    {
        var map = new Dictionary<string, LicenseMapping>();

        foreach (var license in licenses)
        {
            if (_map.ContainsKey(license.Uuid.ToLowerInvariant()))
            {
                map.Add(license.Uuid.ToLowerInvariant(), _map[license.Uuid.ToLowerInvariant()]);
            }
        }

        _map = map;

        UpdateMappingCache(_map);

        Save();
    }

    /// <summary>
    /// Adds a mapping, or replaces an existing one, under its lowercased UUID.
    /// </summary>
    public void UpdateConfiguration(LicenseMapping mapping)
    {
        _map[mapping.Uuid.ToLowerInvariant()] = mapping;

        UpdateMappingCache(_map);


        Save();
    }

    // create a hash table: Username => LicenseUuid => List of Modules
    private void UpdateMappingCache(Dictionary<string, LicenseMapping> map)
    {
        _mappingByUser = [];
        _mappingByDomain = [];

        foreach (var licenseMapping in map.Values)
        {
            // user mapping
            foreach (var user in licenseMapping.Users)
            {
                if (!_mappingByUser.TryGetValue(user.User.ToLowerInvariant(), out var licenses))
                {
                    licenses = [];
                    _mappingByUser.Add(user.User.ToLowerInvariant(), licenses);
                }

                if (!licenses.TryGetValue(licenseMapping.Uuid.ToLowerInvariant(), out var modules))
                {
                    modules = [];
                    licenses.Add(licenseMapping.Uuid.ToLowerInvariant(), modules);
                }

                foreach (var module in user.Modules)
                {
                    modules.Add(module);
                }
            }

            // domain mapping
            foreach (var domain in licenseMapping.Domains)
            {
                if (!_mappingByDomain.TryGetValue(domain.Domain.ToLowerInvariant(), out var licenses))
                {
                    licenses = [];
                    _mappingByDomain.Add(domain.Domain.ToLowerInvariant(), licenses);
                }

                if (!licenses.TryGetValue(licenseMapping.Uuid.ToLowerInvariant(), out var modules))
                {
                    modules = [];
                    licenses.Add(licenseMapping.Uuid.ToLowerInvariant(), modules);
                }

                foreach (var module in domain.Modules)
                {
                    modules.Add(module);
                }
            }
        }
    }

    /// <summary>
    /// Writes the full current list; CreateText truncates the existing file before writing.
    /// </summary>
    private void Save()
    {
        var licenseMappings = _map.Values.ToList();
        var json = JsonSerializer.Serialize(licenseMappings);

        _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using var sw = _fileSystem.File.CreateText(_path);

        sw.Write(json);
    }

    /// <summary>
    /// Without a "*." prefix the domains must be equal, ignoring case. With the prefix, the "*" is
    /// dropped and the user domain must end with the rest, so "*.corp.local" matches
    /// "eu.corp.local" and "a.eu.corp.local" but not "corp.local" itself.
    /// </summary>
    private static bool DomainIsMatch(string userDomain, string domain)
    {
        if (!domain.StartsWith("*.", StringComparison.Ordinal))
        {
            return userDomain.Equals(domain, StringComparison.OrdinalIgnoreCase);
        }

        return userDomain.EndsWith(domain[1..], StringComparison.OrdinalIgnoreCase);
    }
}
