/*
 * Sets up the licensing agent's host. ConfigureServices logs feature flags, sets up logging,
 * builds the named "licensing" HTTP client and its proxy, registers the app's services, and then
 * configures cookie and OpenID Connect sign-in. Configure lays out the request pipeline. The
 * "licensing" client is shared: it carries the agent version header and the proxy handler, and the
 * OIDC options also use it to fetch discovery metadata. Two event handlers replace the OIDC
 * handler's own redirects: sign-in builds a custom state and callback address, and sign-out sends
 * users to the provider's logout endpoint with an RSA-encrypted return address.
 */
using FENREZA.ID.Client;
using FENREZA.Licensing.Agent.Activation;
using FENREZA.Licensing.Agent.Middleware;
using FENREZA.Licensing.Domain;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Net.Http.Headers;
using NLog;
using NLog.Extensions.Logging;
using NLog.Web;
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace FENREZA.Licensing.Agent
{
    /// <summary>
    /// Startup class whose two public methods are found by the hosting runtime; only the
    /// configuration passed to the constructor is kept as state.
    /// </summary>
    class Startup
    {
        /// <summary>
        /// Sent as the Expires header on the form-post sign-in page; a date in the past makes
        /// caches treat the page as already expired.
        /// </summary>
        private const string HEADER_VALUE_EPOCH_DATE = "Thu, 01 Jan 1970 00:00:00 GMT";

        public Startup(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Read lazily by the OIDC event handlers on each sign-in and sign-out, so those handlers
        /// see this instance's configuration rather than a copy taken at startup.
        /// </summary>
        public Microsoft.Extensions.Configuration.IConfiguration Configuration { get; }

        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // The NLog logger is built straight from appsettings before the container exists, so
            // these startup messages are written even though AddLogging below has not run yet.
            var logger = LogManager.Setup().LoadConfigurationFromAppSettings().GetCurrentClassLogger();
            logger.Info("Starting evteto License Agent, " + Assembly.GetExecutingAssembly().GetName().Version);

            // Registers FeatureOptions for injection, bound from the "Features" section each time
            // the options are built.
            services.AddOptions<FeatureOptions>()
                .Configure<Microsoft.Extensions.Configuration.IConfiguration>((settings, config) =>
                {
                    config.GetSection("Features").Bind(settings);
                });

            // A second, local binding of the same section, needed because injected options cannot
            // be resolved while services are still being registered; it feeds the log lines and
            // the static flag below.
            var options = new FeatureOptions();
            Configuration.GetSection("Features").Bind(options);
            
            logger.Info("Configure Features ...");
            logger.Info("    Feature EnableActivatedUserMapping: " + options.EnableActivatedUserMapping);
            logger.Info("    Feature EnableLogPII: " + options.EnableLogPII);

            // Sets the static flag once at startup, so changing EnableLogPII in configuration
            // later has no effect until restart.
            DomainFeatureManager.EnableLogPII = options.EnableLogPII;

            logger.Info("Configure Logging ...");
            services.AddLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddConsole();
                // RemoveLoggerFactoryFilter = false keeps the standard Logging level filters
                // applied to NLog as well, so both console and NLog honour the same minimum
                // levels.
                logging.AddNLog(new NLogProviderOptions
                {
                    RemoveLoggerFactoryFilter = false
                });
            });

            logger.Info("Configure services ...");
            // The client must be registered before ConfigureProxy, which attaches its primary
            // handler to this same builder; the Auth0 options later use this client too, so
            // provider calls go through the proxy.
            var clientBuilder = ConfigureHttpClientBuilder(services);
            ConfigureProxy(clientBuilder, logger);

            logger.Info("  Register Services");
            // Controller is a single shared instance, while the file system and clock abstractions
            // are created fresh for each resolution.
            services.AddSingleton<Controller>();
            services.AddTransient<System.IO.Abstractions.IFileSystem, System.IO.Abstractions.FileSystem>();
            services.AddTransient<IDateTimeProvider, DateTimeProvider>();
            services.AddSingleton<Mapping.ILicenseMapper, Mapping.LicenseMapper>();

            // Only the exact text "true" after trimming and lowering selects the real recorder: "
            // True " gives "true" and records users, "yes" or "1" falls to NullUserRecorder, and a
            // missing key defaults to "true".
            string enableActivatedUserMapping = Configuration.GetValue<string>("features:enableActivatedUserMapping", "true").Trim().ToLowerInvariant();
            if (enableActivatedUserMapping.Equals("true"))
                services.AddSingleton<IActivatedUserRecorder, ActivatedUserRecorder>();
            else services.AddSingleton<IActivatedUserRecorder, NullUserRecorder>();

            // Authentication is configured after the HTTP client registration because the Auth0
            // options resolve IHttpClientFactory for the "licensing" client.
            ConfigureAuthentication(services, logger);

            logger.Info("  Add Controllers");
            services.AddControllers();
        }

        private void ConfigureAuthentication(Microsoft.Extensions.DependencyInjection.IServiceCollection services, Logger logger)
        {
            logger.Info("  Add Authentication");
            // CheckConsentNeeded always returns true, so the cookie policy middleware treats every
            // request as needing consent; SameSite None lets cookies travel on the provider's
            // cross-site callback.
            services.Configure<CookiePolicyOptions>(options =>
            {
                options.CheckConsentNeeded = context => true;
                options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None;
            });

            // This delegate runs when the "Auth0" options are first built, not at startup; it
            // blocks on fetching the discovery document, so a failed fetch surfaces on the first
            // sign-in or sign-out.
            services.AddOptions<OpenIdConnectOptions>("Auth0")
                .Configure<IHttpClientFactory>((options, httpClientFactory) =>
                {
                    var httpClient = httpClientFactory.CreateClient("licensing");
                    options.Backchannel = httpClient;

                    // Discovery metadata comes from auth:metadataAddress, by default the
                    // provider's fixed address, and is fetched through the proxied "licensing" client.
                    var address = Configuration.GetValue("auth:metadataAddress", "https://auth.vendor.example/.well-known/openid-configuration");
                    var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(address,
                        new OpenIdConnectConfigurationRetriever(), httpClient);
                    OpenIdConnectConfiguration openIdConfiguration = configurationManager.GetConfigurationAsync().Result;
                    // The authorization endpoint from discovery is overwritten with auth:loginUrl;
                    // the handler copies this endpoint into the message's IssuerAddress, which
                    // OnRedirectToIdentityProvider then requires to be non-empty.
                    openIdConfiguration.AuthorizationEndpoint = Configuration["auth:loginUrl"];
                    // Supplying a ready Configuration means the handler uses this fixed metadata
                    // instead of retrieving it from Authority itself.
                    options.Configuration = openIdConfiguration;
                });

            // Every default points at cookies, so an unauthenticated request is sent to /login;
            // the OIDC scheme runs only when code challenges or signs out with "Auth0" by name.
            services.AddAuthentication(options =>
            {
                // allow authentication when accessing the app
                options.DefaultAuthenticateScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                // save apps cookies to identify user
                options.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                // redirect to the login path when user is not authenticated
                options.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            }).AddCookie(options =>
            {
                options.LoginPath = "/login";
                options.LogoutPath = "/logout";
            }).AddOpenIdConnect("Auth0", options =>
            {
                // Authority, ClientId and scopes are applied by the second configure delegate for
                // the same named options, which runs after the one registered above.
                options.Authority = "https://" + Configuration["auth:domain"];
                options.ClientId = Configuration["auth:clientId"];
                // SaveTokens stores the received tokens in the authentication cookie's properties;
                // ResponseType "code" selects the authorization code flow.
                options.SaveTokens = true;
                options.ResponseType = "code";
                options.Scope.Add("openid");
                options.Scope.Add("email");

                // The handler listens for the provider's response on this path; the redirect_uri
                // actually sent is replaced in OnRedirectToIdentityProvider.
                options.CallbackPath = new PathString("/callback");
                options.ClaimsIssuer = "Auth0";

                // Both handlers call HandleResponse, so they fully replace the handler's built-in
                // redirect for sign-in and sign-out.
                options.Events = new OpenIdConnectEvents
                {
                    OnRedirectToIdentityProvider = OnRedirectToIdentityProvider,

                    OnRedirectToIdentityProviderForSignOut = OnRedirectToIdentityProviderForSignOut,
                };
            });

            logger.Info("  Add Authorization Policy");

            // The "Authenticated" policy only demands a signed-in user; Configure applies it to
            // the /admin folder by name.
            services.AddAuthorizationBuilder().AddPolicy("Authenticated", policy =>
                policy.RequireAuthenticatedUser()
                );

        }

        private static IHttpClientBuilder ConfigureHttpClientBuilder(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            IHttpClientBuilder builder = services.AddHttpClient("licensing", c =>
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                c.DefaultRequestHeaders.Add("FENREZA-Licensing-Agent-Version", version != null ? version.ToString(3) : "unknown");
            });
            return builder;
        }


        /// <summary>
        /// Builds proxy credentials first and then picks the primary handler for the "licensing"
        /// client; both settings are trimmed and lowered, so " WinHTTP " selects winhttp.
        /// </summary>
        private void ConfigureProxy(Microsoft.Extensions.DependencyInjection.IHttpClientBuilder httpClientBuilder, Logger logger)
        {
            ICredentials? credentials;
            string proxyPolicy = Configuration.GetValue<string>("proxy:policy", "wininet").Trim().ToLowerInvariant();
            string credentialsPolicy = Configuration.GetValue<string>("proxy:credentials:policy", "default").Trim().ToLowerInvariant();
            // Credential policies are default, custom or none; any other value falls back to
            // default credentials with a warning.
            if (credentialsPolicy.Equals("default")) credentials = CredentialCache.DefaultCredentials;
            else if (credentialsPolicy.Equals("custom"))
            {
                // A missing username or password is only logged; the NetworkCredential is still
                // built from whatever values were read.
                string username = Configuration.GetValue<string>("proxy:credentials:username", null);
                string password = Configuration.GetValue<string>("proxy:credentials:password", null);
                string domain = Configuration.GetValue<string>("proxy:credentials:domain", null);
                if (username == null)
                    logger.Error("  Username needed with custom credentials");
                if (password == null)
                    logger.Error("  Password needed with custom credentials");

                if (domain != null)
                    credentials = new NetworkCredential(username, password, domain);
                else credentials = new NetworkCredential(username, password);
            }
            else if (credentialsPolicy.Equals("none")) credentials = null;
            else
            {
                credentials = CredentialCache.DefaultCredentials;
                logger.Warn("  Unknown credentials policy for proxy. Using default credentials.");
            }

            // Proxy policies are winhttp, wininet (the default), custom and noproxy; every branch
            // that sets a handler replaces the factory's default one.
            if (proxyPolicy.Equals("winhttp"))
            {
                logger.Info("  Use WinHTTP proxy");
                httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() =>
                    new WinHttpHandler
                    {
                        WindowsProxyUsePolicy = WindowsProxyUsePolicy.UseWinHttpProxy,
                        DefaultProxyCredentials = credentials
                    });
            }
            else if (proxyPolicy.Equals("wininet"))
            {
                logger.Info("  Use WinINET proxy");
                // One system proxy object is created here and shared by every handler instance the
                // factory builds, so the credentials set on it apply to all of them.
                var proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = credentials;
                httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() =>
                    new HttpClientHandler
                    {
                        Proxy = proxy
                    });
            }
            else if (proxyPolicy.Equals("custom"))
            {
                // An unparsable address is logged and no handler is configured, so the client
                // keeps the factory's default handler and its default proxy behaviour.
                string addressString = Configuration.GetValue<string>("proxy:address", "").Trim();
                Uri? address;
                try
                {
                    address = new Uri(addressString);
                }
                catch (Exception)
                {
                    logger.Error("  Invaid address for custom proxy: " + addressString);
                    address = null;
                }
                
                if (address != null)
                {
                    logger.Info("  Use custom proxy: " + addressString);
                    var proxy = new WebProxy(address)
                    {
                        Credentials = credentials
                    };
                    httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() =>
                        new HttpClientHandler
                        {
                            UseProxy = true,
                            Proxy = proxy
                        });
                }
            }
            else if (proxyPolicy.Equals("noproxy"))
            {
                logger.Info("  Use no proxy");
                httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() =>
                    new HttpClientHandler
                    {
                        UseProxy = false
                    });
            }
            else
            {
                // An unknown policy likewise leaves the default handler in place; only the error
                // log shows that the setting was ignored.
                logger.Error("  Unknown proxy policy");
            }

        }

        //https://auth0.com/docs/libraries/aspnet-owin/share-cookies-between-client-and-web-api
        private Task OnRedirectToIdentityProviderForSignOut(RedirectContext context)
        {
            // Get your logout URI
            var logoutUri = $"https://{Configuration["auth:domain"]}/v2/logout?client_id={Configuration["auth:clientId"]}";

            // Replaces the built-in sign-out redirect with the provider's logout endpoint for this
            // client; with no RedirectUri the user is sent there with no returnTo at all.
            var postLogoutUri = context.Properties.RedirectUri;
            if (!string.IsNullOrEmpty(postLogoutUri))
            {
                // A relative return path such as "/admin" is made absolute from the current
                // request's scheme, host and path base, so it still works after coming back from
                // the provider.
                if (postLogoutUri.StartsWith("/"))
                {
                    // transform to absolute
                    var request = context.Request;
                    postLogoutUri = request.Scheme + "://" + request.Host + request.PathBase + postLogoutUri;
                }

                // The return address is RSA-encrypted and then Base64Url-encoded so the ciphertext
                // survives as a query value; it reaches auth:logoutUrl as the uri parameter, and
                // that URL becomes the provider's returnTo.
                var encryptedPostLogoutUri = Encrypt(Encoding.UTF8.GetBytes(postLogoutUri));
                var encodedPostLogoutUri = Base64UrlTextEncoder.Encode(encryptedPostLogoutUri);
                var finalPostLogoutUri = Configuration["auth:logoutUrl"] + "?uri=" + encodedPostLogoutUri;

                logoutUri += $"&returnTo={finalPostLogoutUri}";
            }

            // HandleResponse stops the OIDC handler from issuing its own sign-out redirect after
            // this one.
            context.Response.Redirect(logoutUri);
            context.HandleResponse();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Encrypts with the public key chosen by origin:url, using OAEP padding (the true
        /// argument); the input must fit within what that key size allows with OAEP, or Encrypt
        /// throws.
        /// </summary>
        private byte[] Encrypt(byte[] plaintext)
        {
            using var rsa = new RSACryptoServiceProvider();
            var url = Configuration["origin:url"];
            byte[]? exp;
            byte[]? mod;
            // this is to allow using pre-generated keys
            if (url.Equals("https://api.vendor.example/licensing"))
            {
                // Each recognised origin URL has its own embedded public key, given as Base64
                // exponent and modulus; the key must match the origin that later decrypts the uri
                // value.
                exp = Convert.FromBase64String("AQAB");
                mod = Convert.FromBase64String("qV5UBA4EMy6U6oCwUyb33G/RxHuKt6mSuQ0MM/hADWgctqB5+OOAITNYPHwpptups0osKCJP1Hkt8WLbEFbz1D65W84XRdbb0ZpHJcDuApu7lSN0DphDglEJQ20vCwRLJRDsSfDQMGewjWobeRwvXnOGyor2X6h5hyOn3EHsFAXZFLtr+JCWXAUB3E0TZgMLW57jWVC12Fk9pNbb1eP+YP9GB8o5YA1FYTdyVkq3CMvcrSu8xiHuKotLRNxKZ+om2HzKog47yz5rg7IpyhbpNsRPFQzbsQcXfGwZSlXxgnEEx2S7+dfZegPaVphO4frMSBbGW+7lY0LtuESJdngbRw==");
            }
            else
                if (url.Equals("https://api.vendor.example/test/licensing"))
            {
                exp = Convert.FromBase64String("AQAB");
                mod = Convert.FromBase64String("u09SIg+lmuqj8a8eNt9bANoVOw+u2MNGfnDIDXom5+EIkCKpyES/2Zh4lqLM1tQFCxJV6H3NBVEjjxTZHCBBash6prAWPU/ecUUQbGATPNP/ps+VlMg2x1PoUDVLasqrcLug5geFwGAoikljLX7uIcZC+DGpNCvYCpnDtowSUrmpFEupVbEiwf3CwbBh2Cg3JUMv1vJ23fIpoa0qRuojsq5dCkVAweT6M/rVxIPKnQMWdIGlXeXWucywuzPf18mb+eb+bMm4hg4a9BEUE1loM/YRKXq99dRi+L6wzp5f+TbjPgwSfMdTGX1zJb+ix5Hnr2VZbsJbxs2CaRekZS0qdQ==");
            }
            else
                if (url.Equals("https://dev-api.vendor.example/licensing"))
            {
                exp = Convert.FromBase64String("AQAB");
                mod = Convert.FromBase64String("r3BAlgx5M3RRyN7/fObRLHVHTVHpLp95If3jo49A8E78e9Y6g0iJAfOzFo0YLM/LmoCYtnDAKGy4YLV6zQoss15+8osPObvW8KS0c3W/hpOj9qVnHxv88IyHIWSp9SEpBt+hcc/YzO02YeNWJY9RBOaMt90kQXfMzDbpJ+gJUj+MukSeEh4O73ENSOMJiTDOR067A8HqRZpGKJ0DC0eOfEQjahZSxF4iA/WnpWImiPJbJCiyPzleyduq49PWkQP/rL3aCvCVoGweki3sbUVrMXvcIqV70sroYFqPYMC6Z456awOrZMQI/IOo+F8JAnMbGvpEN2KnlJOfO9vudwNi2Q==");
            }
            else
            {
                // Any other origin URL throws, and a missing origin:url fails earlier on
                // url.Equals, so sign-out with a return address needs one of the three values.
                throw new Exception("Unknown origin URL.");
            }

            // Only the public parts are imported, so this instance can encrypt but not decrypt.
            var rsaKeyInfo = new RSAParameters { Modulus = mod, Exponent = exp };
            rsa.ImportParameters(rsaKeyInfo);
            return rsa.Encrypt(plaintext, true);
        }

        /// <summary>
        /// Replaces the handler's sign-in redirect: it adds provider parameters, saves the
        /// redirect_uri for the code exchange, builds the state with a custom protector, and then
        /// writes the redirect itself.
        /// </summary>
        private async Task OnRedirectToIdentityProvider(RedirectContext context)
        {
            // Overrides redirect_uri with the configured callback URL and adds audience and
            // connection; a missing setting is passed as null.
            context.ProtocolMessage.SetParameter("redirect_uri", Configuration["auth:callbackUrl"]);
            context.ProtocolMessage.SetParameter("audience", Configuration["auth:audience"]);
            context.ProtocolMessage.SetParameter("connection", Configuration["auth:connection"]);

            // https://github.com/dotnet/aspnetcore/issues/30380
            context.HandleResponse();
            // HandleResponse is called before the response is written, so the handler does none of
            // its own redirect work after this event.
            var message = context.ProtocolMessage;

            // The code redemption at the callback reads this key to send the same redirect_uri;
            // because the handler's own step is skipped, it must be stored here, and Items.Add
            // throws if the key is already present.
            context.Properties.Items.Add(
                OpenIdConnectDefaults.RedirectUriForCodePropertiesKey,
                message.RedirectUri);

            // because we are proxying, we have to override the redirect

            var dataProtectionProvider = context.Options.DataProtectionProvider;
            // A protector with the "state" purpose from the options' data protection provider is
            // wrapped by StateDataProtector together with the agent:server callback address.
            var dataProtector = dataProtectionProvider.CreateProtector("state");

            var baseAddress = Configuration["agent:server"];
            string redirectUri = baseAddress + "/callback";

            var customStateDataProtector = new StateDataProtector(
                Configuration,
                redirectUri,
                dataProtector
            );

            // The options' StateDataFormat is replaced on each sign-in, so the callback unprotects
            // state with this same format; the state is then produced from the current properties.
            context.Options.StateDataFormat = new PropertiesDataFormat(customStateDataProtector);
            message.State = context.Options.StateDataFormat.Protect(context.Properties);

            // IssuerAddress comes from the authorization endpoint set from auth:loginUrl; when it
            // is empty there is nowhere to send the user.
            if (string.IsNullOrEmpty(message.IssuerAddress))
            {
                throw new InvalidOperationException(
                    "Cannot redirect to the authorization endpoint, the configuration may be missing or invalid.");
            }

            if (context.Options.AuthenticationMethod == OpenIdConnectRedirectBehavior.RedirectGet)
            {
                // RedirectGet puts every parameter into the query string of the authorization URL;
                // a badly formed URL is only written to debug output and is still used.
                string authorizationRequestUrl = message.CreateAuthenticationRequestUrl();

                if (!Uri.IsWellFormedUriString(authorizationRequestUrl, UriKind.Absolute))
                {
                    Debug.WriteLine("The authorize url '{Url}' is not a well-formed URI",
                        authorizationRequestUrl.ToLogSafeString());
                }

                context.Response.Redirect(authorizationRequestUrl);
            }
            else if (context.Options.AuthenticationMethod == OpenIdConnectRedirectBehavior.FormPost)
            {
                // FormPost renders an auto-submitting HTML form instead; Content-Length is set
                // from the UTF-8 byte count, not the string length.
                var inputs = message.BuildFormPost();
                var buffer = Encoding.UTF8.GetBytes(inputs);

                context.Response.ContentLength = buffer.Length;
                context.Response.ContentType = "text/html;charset=UTF-8";

                // Emit Cache-Control=no-cache to prevent client caching.
                context.Response.Headers[HeaderNames.CacheControl] = "no-cache, no-store";
                context.Response.Headers[HeaderNames.Pragma] = "no-cache";
                // Together with the two headers above this stops browsers and proxies from storing
                // the form, which carries the protected state.
                context.Response.Headers[HeaderNames.Expires] = HEADER_VALUE_EPOCH_DATE;

                await context.Response.Body.WriteAsync(buffer);
            }
            else
            {
                throw new NotImplementedException($"An unsupported authentication method has been configured: {context.Options.AuthenticationMethod}");
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public static void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            // The detailed exception page and unmasked identity-model PII in messages are enabled
            // only in the Development environment.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();

                IdentityModelEventSource.ShowPII = true;
            }

            app.UseHttpsRedirection();
            app.UseCookiePolicy();
            app.UseRouting();

            // Authentication must come after routing and before authorization so that endpoint
            // policies see the signed-in user.
            app.UseAuthentication();
            app.UseAuthorization();
            
            // Controller endpoints are matched first; only requests no controller handled continue
            // to the folder protection, rewrite and static file steps below.
            app.UseEndpoints(endpoints => endpoints.MapControllers());

            // Applies the "Authenticated" policy registered in ConfigureAuthentication to paths
            // under /admin, ahead of the rewrite and static files.
            app.UseProtectFolder(new ProtectFolderOptions
            {
                Path = "/admin",
                PolicyName = "Authenticated",
            });

            // Dot-free paths are sent to the single-page entry: "admin/users" becomes
            // "admin/index.html", while "admin/app.js" contains a dot and is served as itself;
            // error paths work the same way.
            var options = new Microsoft.AspNetCore.Rewrite.RewriteOptions()
                .AddRewrite("^admin(/[^.]*)?$", "admin/index.html", skipRemainingRules: false)
                .AddRewrite("^error(/[^.]*)?$", "error/index.html", skipRemainingRules: false);
            // The rewriter must come before static files so that the rewritten path is the one
            // looked up on disk.
            app.UseRewriter(options);

            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = context =>
                {
                    var headers = context.Context.Response.Headers;
                    
                    // Every static file, including the admin and error pages, is served with
                    // no-cache headers, so the browser fetches fresh copies on each load.
                    headers[HeaderNames.CacheControl] = "no-cache, no-store, must-revalidate";
                    headers[HeaderNames.Pragma] = "no-cache";
                    headers[HeaderNames.Expires] = "0";
                }
            });
        }

    }
}
