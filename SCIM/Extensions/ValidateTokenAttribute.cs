/*
 * Web API action filter that checks authenticated callers whose first role claim is Application.
 * Such a request is allowed only if the Authorization header's parameter matches one of the
 * non-expiring access tokens in the settings; otherwise the filter returns 401 without running the
 * action. All other callers go straight on to the continuation.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using SCIM.Models;
namespace SCIM.Extensions
{
    public class ValidateTokenAttribute : Attribute, IActionFilter
    {
        /// <summary>
        /// Returning true allows this filter to be applied more than once to the same target.
        /// </summary>
        public bool AllowMultiple
        {
            get { return true; }
        }

        public async Task<System.Net.Http.HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<System.Net.Http.HttpResponseMessage>> continuation)
        {
            var claimsIdentity = (ClaimsIdentity)actionContext.RequestContext.Principal.Identity;
            if (claimsIdentity.IsAuthenticated)
            {
                string roleClaimValue = claimsIdentity.FindFirst(System.Security.Claims.ClaimTypes.Role).Value;
                if (roleClaimValue == Roles.Application.ToString())
                {
                    //Check for Expired token
                    string headerTokenValue = actionContext.Request.Headers.Authorization.Parameter;
                    AppSettings sett = await ConfigManager.GetSettings();
                    // The match is exact string equality on the whole token, and GetSettings is
                    // awaited again on every Application-role request.
                    var token = sett.NonExpiringAccessTokens.Find(t => t.Token == headerTokenValue);
                    if (token == null)
                    {
                        return actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
                    }
                }
            }

            return await continuation();
        }


    }
}
