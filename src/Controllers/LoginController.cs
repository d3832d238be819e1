/*
 * Starts and ends a sign-in session with an external identity provider through the "Auth0"
 * authentication scheme. Login challenges that scheme and returns the user to a path afterwards,
 * using "/admin" when the requested path is not local to this site. Logout needs an authenticated
 * user and signs out of the provider scheme first, then of the local cookie scheme.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;

namespace FENREZA.Licensing.Agent.Controllers
{
    [ApiController]
    public class LoginController : ControllerBase
    {
        private readonly ILogger<LoginController> _logger;

        public LoginController(ILogger<LoginController> logger)
        {
            _logger = logger;
        }

        [Route("login")]
        public async Task Login(string returnUrl = "/admin")
        {
            _logger.LogInformation("Login called");
            // Only local return paths are kept, so the post-login redirect stays on this site; for
            // example, an absolute URL to another host becomes "/admin".
            if (!Url.IsLocalUrl(returnUrl))
            {
                returnUrl = "/admin";
            }
            await HttpContext.ChallengeAsync("Auth0", new AuthenticationProperties
            {
                RedirectUri = returnUrl
            });
        }

        [Authorize]
        [Route("logout")]
        public async Task Logout()
        {
            _logger.LogInformation("Logout called");
            await HttpContext.SignOutAsync("Auth0", new AuthenticationProperties
            {
                // Indicate here where Auth0 should redirect the user after a logout.
                // Note that the resulting absolute Uri must be added to the
                // **Allowed Logout URLs** settings for the client.
                RedirectUri = "/login"
            });
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    }
}
