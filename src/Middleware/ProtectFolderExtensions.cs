/*
 * Adds ProtectFolder to the request pipeline, handing it the given options as a constructor
 * argument.
 */
using Microsoft.AspNetCore.Builder;

namespace FENREZA.Licensing.Agent.Middleware;

public static class ProtectFolderExtensions
{
    public static IApplicationBuilder UseProtectFolder(this IApplicationBuilder builder, ProtectFolderOptions options)
        => builder.UseMiddleware<ProtectFolder>(options);
}
