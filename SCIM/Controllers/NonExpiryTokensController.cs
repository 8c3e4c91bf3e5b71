/*
 * Issues long-lived access tokens for Secret Server subscribers and lists the tokens already
 * issued. Post finds the subscriber by Id on the given server and builds claims from the stored
 * record and the endpoint settings. It issues a token whose lifetime in days comes from
 * configuration, writes the token into the subscriber's Notes, and then appends it to the
 * settings' NonExpiringAccessTokens list. The subscriber is updated before the settings are saved,
 * so a failed settings save leaves the token on the subscriber but out of the list. Get returns
 * that list as it is stored.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [Log]
    [ApiController]
    [Route("NonExpiryTokens")]
    [Authorize(Roles = "Admin")]
    public class NonExpiryTokensController: ControllerBase
    {
        private readonly ConfigManager _configManager;
        private readonly SecretServerManager _ssManager;

        public NonExpiryTokensController(ConfigManager configManager, SecretServerManager ssManager)
        {
            _configManager = configManager;
            _ssManager = ssManager;
        }

        // GET: /NonExpiryTokens
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var settings = await _configManager.GetSettings();
            return new OkObjectResult(settings.NonExpiringAccessTokens);
        }

        // POST: /NonExpiryTokens
        [AcceptVerbs("POST")]
        public async Task<IActionResult> Post([FromBody] Subscriber subscriber)
        {
            try
            {

                // The lifetime defaults to 365 days, and a configured value of zero counts as
                // unset: a setting of 0 gives 365 days, and 30 gives 30 days.
                var timesToAdd = 365;
                if (_configManager.NON_EXPIRY_TOKEN_TIME_DAYS != 0)
                {
                    timesToAdd = _configManager.NON_EXPIRY_TOKEN_TIME_DAYS;
                }
                var subscribers = await _ssManager.GetSubscribers(subscriber.ServerUrl);
                // GetSubscribers returns either an SSErrorType or a subscriber list, and an error
                // is passed back to the caller as a 400.
                if (subscribers is SecretServer.Model.SSErrorType subscribersError)
                {
                    return BadRequest(subscribersError);
                }

                // Only the Id from the request body is used for matching, and the name and role in
                // the claims come from the server's record.
                var fSubscriber = ((List<Models.Subscriber>)subscribers).Find(s => s.Id == subscriber.Id);
                if (fSubscriber != null)
                {
                    List<Claim> claims = new List<Claim>();
                    claims.Add(new Claim("sub", Convert.ToString(fSubscriber.Id)));

                    //User Name
                    claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", fSubscriber.Name));

                    // User UserId
                    claims.Add(new Claim("UserID", Convert.ToString(fSubscriber.Id)));

                    //Role
                    claims.Add(new Claim("role", Convert.ToString(fSubscriber.Role)));

                    //SS base url
                    var ssEndpoint = await _configManager.SSEndpoint(subscriber.ServerUrl);
                    claims.Add(new Claim("SSBaseUrl", Convert.ToString(ssEndpoint.BaseURI)));
                    // A missing or empty PlatformURL becomes an empty claim value, and any other
                    // value is lowercased.
                    claims.Add(new Claim("PlatformURL", !string.IsNullOrEmpty(ssEndpoint.PlatformURL) ? ssEndpoint.PlatformURL.ToLowerInvariant() : ""));
                    // GetAndSetDestinations is applied to every claim before the principal is
                    // built from them.
                    claims.ForEach(claim => claim.GetAndSetDestinations());

                    var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "NonExpiryToken"));
                    principal.SetAccessTokenLifetime(TimeSpan.FromDays(timesToAdd));
                    var token = await HttpContext.IssueAccessTokenAsync(principal);
                    // A stored subscriber may have no Notes, so one is created before the token is
                    // attached.
                    if (fSubscriber.Notes == null)
                    {
                        fSubscriber.Notes = new Notes();
                    }
                    fSubscriber.Notes.Token = token;
                    fSubscriber.Notes.AuthenticationType = AuthenticationType.NonExpiryToken.ToString();

                    var updatedSubscriber = await _ssManager.UpdateSubscriber(fSubscriber.Id, fSubscriber);
                    if (updatedSubscriber is SecretServer.Model.SSErrorType)
                    {
                        return new BadRequestObjectResult((SecretServer.Model.SSErrorType)updatedSubscriber);
                    }
                    // The token list is created if it is null, the new token is appended, and the
                    // whole settings object is saved, with a null result from AddSettings treated
                    // as failure.
                    var settings = await _configManager.GetSettings();
                    (settings.NonExpiringAccessTokens ??= new List<Notes>()).Add(new Notes { Token = token, AuthenticationType = fSubscriber.Notes.AuthenticationType });
                    if (await _configManager.AddSettings(settings) == null)
                    {
                        return new BadRequestObjectResult(SecretServer.Model.SSErrorType.Web_Config_Failed);
                    }

                    return new OkObjectResult(token);
                }

                // When no subscriber has the posted Id, the response is a 400 whose body is the
                // status code value.
                return new BadRequestObjectResult(HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                // Any exception thrown in the steps above becomes a 400 carrying the exception
                // message.
                return BadRequest(ex.Message);
            }
        }
    }
}
