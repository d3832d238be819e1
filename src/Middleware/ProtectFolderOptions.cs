/*
 * Holds the folder path and authorization policy name that ProtectFolder enforces.
 */
using FENREZA.Licensing.Domain;
using Microsoft.AspNetCore.Http;

namespace FENREZA.Licensing.Agent.Middleware;

public class ProtectFolderOptions
{
    public PathString Path { get; set; }

    public string? PolicyName { get; set; }
}
