/*
 * Issues OAuth2 tokens at the token endpoint on top of the OpenIddict ASP.NET Core server.
 * ExchangeAsync routes each request by grant type. A refresh request rebuilds a Login from claims
 * stored in the refreshed principal. A password request either checks credentials against a Secret
 * Server instance in CreateLoginToken or, when a non-expiring token is asked for by an
 * authenticated Admin caller, builds a token for a subscriber application in CreateNonExpiryToken.
 * Both user paths end in CreateAuthToken, whose claims carry the connection details that a later
 * refresh reads back. Static dictionaries on Startup and HTTPClientHelper are process-wide state
 * that this controller writes to.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using SCIM.Helpers;
using SCIM.Services;
using SecretServer.Model;
using System.Net;
using System.Security.Claims;
using System.Linq;
using SCIM.Models;
using SCIM.Extensions;

namespace SCIM.Controllers
{
    public class AuthorizationController : Controller
    {
        #region Private Variables

        /// <summary>
        /// Injected dependencies: configuration and endpoint lookup, outbound Secret Server calls,
        /// and subscriber queries.
        /// </summary>
        private readonly ConfigManager _configManager;
        private readonly HTTPClientHelper _httpClientHelper;
        private readonly SecretServerManager _ssManager;

        #endregion

        #region Constructor

        public AuthorizationController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager)
        {
            _configManager = configManager;
            _httpClientHelper = httpClientHelper;
            _ssManager = ssManager;
        }
        #endregion Constructor

        #region Public Variables

        /// <summary>
        /// Role name checked by ValidateExpiryTokenRequest to gate non-expiring tokens.
        /// </summary>
        public const string AdminRole = "Admin";
        public const string ApplicationRole = "Application";

        #endregion Public Variables

        #region Controller Methods

        /// <summary>
        /// Antiforgery validation is skipped for this form-posted endpoint, so clients that post a
        /// plain token request without an antiforgery token are not rejected.
        /// </summary>
        [IgnoreAntiforgeryToken, HttpPost("~/oauth2/token"), Consumes("application/x-www-form-urlencoded"), Produces("application/json")]
        public async Task<IActionResult> ExchangeAsync()
        {
            // The OpenIddict server middleware must already have parsed the request; without it
            // the endpoint throws rather than returning an OAuth error.
            var request = HttpContext.GetOpenIddictServerRequest() ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");
            if (request.IsRefreshTokenGrantType())
            {
                // Authenticating with the OpenIddict scheme yields the principal behind the
                // refresh token, whose claims were written by CreateAuthToken.
                var refreshPrincipal = (await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)).Principal;
                var refreshUserName = refreshPrincipal.Claims.FirstOrDefault(claim => claim.Type == ClaimTypes.Name)?.Value;
                var refreshPassword = refreshPrincipal.Claims.FirstOrDefault(claim => claim.Type == "Password")?.Value;
                var refreshBaseUrl = refreshPrincipal.Claims.FirstOrDefault(claim => claim.Type == "SSBaseUrl")?.Value;
                var refreshAllowHttp = refreshPrincipal.Claims.FirstOrDefault(claim => claim.Type == "AllowHttp")?.Value;
                var refreshDomain = refreshPrincipal.Claims.FirstOrDefault(claim => claim.Type == "Domain")?.Value;
                var refreshPlatformUrl = refreshPrincipal.Claims.FirstOrDefault(claim => claim.Type == "PlatformURL")?.Value;

                // AllowHttp must parse as a bool ("True"/"False" as written by Convert.ToString).
                // Principals from CreateNonExpiryToken have no Password or AllowHttp claim, so
                // they are refused here.
                if (string.IsNullOrEmpty(refreshUserName) || string.IsNullOrEmpty(refreshPassword) || string.IsNullOrEmpty(refreshBaseUrl)
                    || string.IsNullOrEmpty(refreshAllowHttp) || !bool.TryParse(refreshAllowHttp, out var allowHttpValue))
                {
                    return BadRequest(new OpenIddictResponse() { Error = "insufficient_access" });
                }

                // IsPlatformLogin is inferred from the PlatformURL claim, which CreateAuthToken
                // stores as an empty string for non-platform logins.
                var refreshLogin = new Login
                {
                    UserName = refreshUserName,
                    Password = refreshPassword,
                    BaseUrl = refreshBaseUrl,
                    Domain = refreshDomain,
                    AllowHttp = allowHttpValue,
                    Scheme = Request.Scheme.ToLower(),
                    PlatformUrl = refreshPlatformUrl,
                    IsPlatformLogin = !string.IsNullOrEmpty(refreshPlatformUrl)
                };

                return await CreateAuthToken(request, refreshLogin);
            }

            if (!request.IsPasswordGrantType())
            {
                return BadRequest(new OpenIddictResponse() { Error = OpenIddictConstants.Errors.UnsupportedGrantType });
            }

            // Example: nonExpiry=true from a caller without the Admin role falls through both
            // branches and gets insufficient_access.
            var formData = await Request.ReadFormAsync();
            var nonExpiry = IsNonExpiryTokenRequest(formData);
            if (nonExpiry && ValidateExpiryTokenRequest())
            { 
                return await CreateNonExpiryToken(formData);
            }
            else if (!nonExpiry)
            {
                return await CreateLoginToken(request, formData);
            }

            return BadRequest(new OpenIddictResponse() { Error = "insufficient_access" });
        }


        /// <summary>
        /// Validates the form, authenticates against the server the user named, registers known
        /// endpoints, then delegates token creation to CreateAuthToken.
        /// </summary>
        private async Task<IActionResult> CreateLoginToken(OpenIddictRequest request, IFormCollection formData)
        {
            var username = request.Username;
            var password = request.Password;
            // SingleOrDefault throws if a field is sent more than once; a missing field gives
            // null.
            var baseurl = formData["baseurl"].SingleOrDefault();
            var domain = formData["domain"].SingleOrDefault();

            if (string.IsNullOrEmpty(baseurl))
            {
                return BadRequest(SSErrorType.Baseurl_Required.Message);
            }
            if (string.IsNullOrEmpty(username))
            {
                return BadRequest(SSErrorType.Username_Required.Message);
            }
            if (string.IsNullOrEmpty(password))
            {
                return BadRequest(SSErrorType.Password_Required.Message);
            }

            var allowHttp = false;
            if (formData["allowHttp"].SingleOrDefault() != null)
            {
                // A trailing slash is trimmed before conversion, so "true/" is accepted; text that
                // is not a boolean throws FormatException.
                allowHttp = Convert.ToBoolean(formData["allowHttp"].Single().TrimEnd('/'));
            }

            // Any scheme the caller typed is stripped so that the scheme chosen from allowHttp is
            // the one used.
            baseurl = ConfigManager.RemoveHttp(baseurl);
            var scheme = allowHttp ? "http://" : "https://";
            var authRes = await _httpClientHelper.CheckServerDetails(username, password, scheme + baseurl);
            if (authRes == null || !string.IsNullOrEmpty(authRes?.Error))
            {
                return BadRequest(new KeyValuePair<string, string>(SSErrorType.PlatformLoginError.Type, SSErrorType.PlatformLoginError.Message + authRes?.Error));
            }

            // For a platform login, the vault URL replaces the typed base URL. The returned token
            // is cached under "vaultUrl||serverUrl", and AddOrUpdate overwrites any earlier token
            // for that pair.
            if (authRes.IsPlatformLogin)
            {
                baseurl = authRes.VaultURL.TrimEnd('/');
                var token = new SecretServerToken
                {
                    TokenValue = authRes.Token,
                    ExpiresTime = authRes.TokenExpiration
                };
                HTTPClientHelper.SS_Token_Mapping.AddOrUpdate($"{baseurl}||{authRes.ServerURL}", token, (k, e) => { return token; });
                baseurl = ConfigManager.RemoveHttp(baseurl);
            }
            // The first time an endpoint's lowercased BaseURI is seen, records whether HTTPS works
            // for it and for its platform URL, and starts its failure count at 0. TryAdd leaves an
            // existing entry untouched.
            var ssEndPoints = _configManager.GetSSEndpoints().Result;
            for (var i = 0; i < ssEndPoints.Count; i++)
            {
                var ssEndPoint = ssEndPoints[i];
                if (!Startup.SSHttpsEnabled.ContainsKey(ssEndPoint.BaseURI.ToLower()))
                {
                    Startup.SSHttpsEnabled.TryAdd(ssEndPoint.BaseURI.ToLower(), ConfigManager.CheckSSHttpsUrl(ssEndPoint.BaseURI).Result);
                    if (!string.IsNullOrEmpty(ssEndPoint.PlatformURL))
                    {
                        Startup.SSHttpsEnabled.TryAdd(ssEndPoint.PlatformURL.ToLower(), ConfigManager.CheckSSHttpsUrl(ssEndPoint.PlatformURL).Result);
                    }
                    Startup.EndpointFailures.TryAdd(ssEndPoint.BaseURI.ToLower(), 0);
                }
            }
            // PlatformUrl is stored without scheme or trailing slash, or as empty, and this is
            // what the refresh path reads back from the claims.
            var loginModel = new Login
            {
                UserName = username,
                Password = password,
                BaseUrl = baseurl,
                Domain = domain,
                AllowHttp = allowHttp,
                Scheme = Request.Scheme.ToLower(),
                IsPlatformLogin = authRes.IsPlatformLogin,
                PlatformUrl = authRes.IsPlatformLogin ? ConfigManager.RemoveHttp(authRes.ServerURL.TrimEnd('/')) : string.Empty
            };

            return await CreateAuthToken(request, loginModel);
        }


        /// <summary>
        /// Shared by the password and refresh paths. It resolves the user, then signs in a
        /// principal that carries everything needed to reconnect on refresh.
        /// </summary>
        private async Task<IActionResult> CreateAuthToken(OpenIddictRequest request, Login loginModel)
        {
            var loginService = new LoginService(_configManager, _httpClientHelper);
            var user = await loginService.GetUserByCredentials(loginModel);
            // GetUserByCredentials returns either an SSErrorType or an AppUser. Errors go back as
            // a Type/Message pair.
            if (user is SSErrorType)
            {
                return BadRequest(new KeyValuePair<dynamic, dynamic>(user.Type, user.Message));
            }

            var appUser = user as AppUser;
            if (appUser == null)
            {
                return BadRequest(new KeyValuePair<dynamic, dynamic>(user?.Type, user?.Message));
            }

            // Falls back to 20 minutes when the configured value is 0.
            var expiryMins = 20;
            if (_configManager.EXPIRY_TOKEN_TIME_MIN != 0)
                expiryMins = _configManager.EXPIRY_TOKEN_TIME_MIN;

            //Make sure to include the required claims
            var claims = new[]
            {
                new Claim("sub", appUser.Id),
                new Claim(ClaimTypes.Name, loginModel.UserName),
                new Claim("UserID", appUser.Id),
                new Claim("role", appUser.Role),
                new Claim("SSBaseUrl", loginModel.BaseUrl),
                new Claim("Password", loginModel.Password),
                new Claim("AllowHttp", Convert.ToString(loginModel.AllowHttp)),
                new Claim("Domain", !string.IsNullOrEmpty(loginModel.Domain) ? loginModel.Domain : ""),
                new Claim("PlatformURL", !string.IsNullOrEmpty(loginModel.PlatformUrl) ? loginModel.PlatformUrl : "")
            };

            // Each claim passes through GetAndSetDestinations before the identity is built.
            foreach (var claim in claims)
            {
                claim.GetAndSetDestinations();
            }

            // Passing an authentication type makes the identity count as authenticated.
            var identity = new ClaimsIdentity(claims, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);

            // Example: with no configured value, the access token lives 20 minutes, matching the
            // ExpiresUtc set in CreateExpiryAuthenticationProperties.
            principal.SetAccessTokenLifetime(TimeSpan.FromMinutes(expiryMins));

            //Set the list of scopes granted to the client application
            //that user can request refresh token based on that scopes
            principal.SetScopes(request.GetScopes().Append(OpenIddictConstants.Scopes.OfflineAccess));

            //Create Expiry based tickets
            var properties = CreateExpiryAuthenticationProperties(appUser, expiryMins);
            // Signing in with the OpenIddict scheme makes the server middleware write the token
            // response instead of an MVC result.
            return SignIn(principal, properties, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        /// <summary>
        /// Builds a long-lived token for a subscriber application rather than a user. Its principal
        /// holds no password, domain or AllowHttp claims and is given no offline_access scope.
        /// </summary>
        private async Task<IActionResult> CreateNonExpiryToken(IFormCollection formData)
        {
            int subscriberId;
            var nonExpiryPeriod = 365;
            if (this._configManager.NON_EXPIRY_TOKEN_TIME_DAYS != 0)
                nonExpiryPeriod = this._configManager.NON_EXPIRY_TOKEN_TIME_DAYS;

            var subscriberIdString = formData["subscriberId"].SingleOrDefault();
            var serverUrl = formData["serverUrl"].SingleOrDefault();
            // A missing or non-integer subscriberId returns 400 with the status value itself as
            // the body.
            if (string.IsNullOrEmpty(subscriberIdString) || !int.TryParse(subscriberIdString, out subscriberId))
                return new BadRequestObjectResult(HttpStatusCode.BadRequest);

            // The result is either an SSErrorType or a List<Subscriber>; the cast below relies on
            // the latter.
            var subscribers = await this._ssManager.GetSubscribers(serverUrl);
            if (subscribers is SSErrorType)
                return BadRequest(subscribers);

            var application = ((List<Subscriber>)subscribers).Find(s => s.Id == subscriberId);

            var ssEndpoint = await this._configManager.SSEndpoint(serverUrl);
            // An unknown subscriber id or an unconfigured server URL both give a plain 400.
            if (application == null || ssEndpoint == null)
                return new BadRequestObjectResult(HttpStatusCode.BadRequest);

            //Create Claims
            var claims = new List<Claim>
            {
                new Claim("sub", Convert.ToString(application.Id)),
                new Claim(ClaimTypes.Name, application.Name),
                new Claim("UserID", Convert.ToString(application.Id)),
                new Claim("role", application.Role),
                new Claim("SSBaseUrl", Convert.ToString(ssEndpoint.BaseURI.ToLowerInvariant())),
                new Claim("PlatformURL", !string.IsNullOrEmpty(ssEndpoint.PlatformURL) ? ssEndpoint.PlatformURL.ToLowerInvariant() : "")
            };

            foreach (var claim in claims)
            {
                claim.GetAndSetDestinations();
            }

            // The same instant is used for issue and expiry, so with the default 365 days
            // ExpiresUtc is exactly 365 days after IssuedUtc.
            var now = new SystemClock().UtcNow;
            var identity = new ClaimsIdentity(claims, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);

            principal.SetAccessTokenLifetime(TimeSpan.FromDays(nonExpiryPeriod));
            //Set the properties
            var nonExpiryProperties = new AuthenticationProperties
            {
                IssuedUtc = now,
                ExpiresUtc = now.Add(TimeSpan.FromDays(nonExpiryPeriod))
            };

            // The ticket only groups principal, properties and scheme before they are passed to
            // SignIn.
            var ticket = new AuthenticationTicket(principal,
                            nonExpiryProperties,
                            OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

            return SignIn(ticket.Principal, ticket.Properties, ticket.AuthenticationScheme);
        }

        /// <summary>
        /// True only when the field is present and parses as true, case-insensitively; "yes" or "1"
        /// give false.
        /// </summary>
        private static bool IsNonExpiryTokenRequest(IFormCollection formData)
        {
            var nonExpiryString = formData["nonExpiry"].SingleOrDefault();
            _ = Boolean.TryParse(nonExpiryString, out var nonExpiry);
            return nonExpiryString != null && nonExpiry;
        }

        /// <summary>
        /// User here is whoever calls the token endpoint, so a non-expiring token needs a request
        /// that is already authenticated with the Admin role.
        /// </summary>
        private bool ValidateExpiryTokenRequest()
        {
            //validate only the users with admin role can make this request
            return this.User?.Identity != null && this.User.Identity.IsAuthenticated && this.User.IsInRole(AuthorizationController.AdminRole);
        }

        /// <summary>
        /// Adds id, userName and role as authentication parameters, leaves the items dictionary
        /// empty, and makes the expiry match the access token lifetime.
        /// </summary>
        private static AuthenticationProperties CreateExpiryAuthenticationProperties(AppUser user, int expiryMins)
        {
            var now = new SystemClock().UtcNow;

            var dictionary = new Dictionary<string, string>();
            var defaultParams = new Dictionary<string, object>();
            
            defaultParams.Add("id", Convert.ToString(user.Id));
            defaultParams.Add("userName", user.UserName);
            defaultParams.Add("role", Convert.ToString(user.Role));

            return new AuthenticationProperties(dictionary, defaultParams)
            {
                IssuedUtc = now,
                ExpiresUtc = now.Add(TimeSpan.FromMinutes(expiryMins)),
            };
        }

        
        #endregion Controller Methods
    }
}
