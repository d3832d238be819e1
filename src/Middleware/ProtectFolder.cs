/*
 * Guards requests whose path falls under a configured folder. The user must pass a named
 * authorization policy, the stored access token must not be past its expiry, and, when the
 * controller reports Active, the token's subject must be confirmed as an administrator. A failed
 * check ends the request with a challenge or a redirect. Only requests outside the folder, or ones
 * that pass every check, reach the next middleware.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;

namespace FENREZA.Licensing.Agent.Middleware;

public class ProtectFolder
{
    private readonly Microsoft.AspNetCore.Http.PathString _path;

    private readonly Microsoft.AspNetCore.Http.RequestDelegate _next;

    private readonly string _policyName;

    private readonly Controller _controller;

    public ProtectFolder(Microsoft.AspNetCore.Http.RequestDelegate next, ProtectFolderOptions options, Controller controller)
    {
        _next = next;
        _path = options.Path;
        _policyName = options.PolicyName;
        _controller = controller;
    }

    public async Task Invoke(Microsoft.AspNetCore.Http.HttpContext httpContext, IAuthorizationService authorizationService)
    {
        // StartsWithSegments matches whole segments, so a folder of "/admin" covers "/admin" and
        // "/Admin/users" but not "/administrator".
        if (httpContext.Request.Path.StartsWithSegments(_path, StringComparison.InvariantCultureIgnoreCase))
        {
            var authorizationResult = await authorizationService.AuthorizeAsync(
                httpContext.User, null, _policyName);

            if (!authorizationResult.Succeeded)
            {
                await httpContext.ChallengeAsync();

                return;
            }

            // check if the token is expired
            var accessToken = await httpContext.GetTokenAsync("access_token");
            var jwtHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token and does not validate it, which is why expiry is
            // compared by hand below.
            var token = jwtHandler.ReadJwtToken(accessToken);

            if (token.ValidTo.ToUniversalTime() < DateTime.UtcNow)
            {
                await httpContext.ChallengeAsync();

                return;
            }

            if (_controller.Active)
            {
                var isAdmin = await _controller.IsAdmin(token.Subject, accessToken!);

                if (!isAdmin)
                {
                    httpContext.Response.Redirect("/error/not-admin");

                    return;
                }
            }
        }

        await _next(httpContext);
    }
}
