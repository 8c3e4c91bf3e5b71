/*
 * Before each action runs, requests a Secret Server token with fixed credentials through
 * HTTPClientHelper, and stops the request with an error result if that fails. Both server URLs
 * come from claims on the caller's identity, prefixed by ConfigManager.GetMethod(). On success the
 * token response is not used here and the action proceeds.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OpenIddict.Core;
using Polly;
using SCIM.Helpers;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SCIM.Extensions
{
    public class SSTokenFilter : Attribute, IAsyncActionFilter
    { 
        #region Constructor      
        private readonly HTTPClientHelper _httpClientHelper;

        public SSTokenFilter(HTTPClientHelper httpClientHelper)
        {
            _httpClientHelper=httpClientHelper;
        }
        #endregion

        #region Properties
        public bool AllowMultiple { get { return true; } }
        #endregion

        #region Public Methods (1) 

          public  async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            string ssErrorMessage = "Secret Server service unavailable or not configured.";
            ClaimsIdentity identity = (ClaimsIdentity)context.HttpContext.User.Identity;
            // Requires an SSBaseUrl claim and a PlatformURL claim; FindFirst returns null for a
            // missing claim, and reading Value would then throw.
            string baseUrl = (await ConfigManager.GetMethod()) + identity.FindFirst("SSBaseUrl").Value;
            string platformUrl = identity.FindFirst("PlatformURL").Value;
            // An empty PlatformURL is passed on as is rather than becoming the bare prefix.
            if(!string.IsNullOrEmpty(platformUrl))
            {
                platformUrl = (await ConfigManager.GetMethod()) + platformUrl;
            }
            HttpResponseMessage response = await _httpClientHelper.GetToken(baseUrl, ScimConstants.SS_URL.SS_Username, ScimConstants.SS_URL.SS_Domain, ScimConstants.SS_URL.SS_Password, platformUrl, true);
                if (!response.IsSuccessStatusCode)
                {
                var errorContent = response.Content != null ? await response.Content.ReadAsStringAsync() : "";
                 // Logged with BadRequest whatever status Secret Server actually returned; the
                 // real status appears in the message text.
                 await LogManager.Add(errorContent + response.StatusCode.ToString() + $" Method: SSTokenFilter => OnActionExecutionAsync => GetToken", HttpStatusCode.BadRequest, null);
                // 503 keeps the generic unavailable message; 401 and 400 both become a 401
                // pointing at credentials; any other failure status is echoed with the generic
                // message. Returning without calling next() skips the action.
                context.Result = response.StatusCode == HttpStatusCode.ServiceUnavailable
                        ? new ObjectResult(ssErrorMessage) { StatusCode = (int)HttpStatusCode.ServiceUnavailable }
                        : response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest
                            ? new UnauthorizedObjectResult("Unauthorized access to the Secret Server, please check Secret Server Credentials.")
                            : new ObjectResult(ssErrorMessage) { StatusCode = (int)response.StatusCode };
                     return;
                }
            await next();            
        }
        #endregion
    }
}
