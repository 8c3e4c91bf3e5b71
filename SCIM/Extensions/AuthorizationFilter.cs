/*
 * Guards Web API actions by giving each request a principal or else a SCIM error response. A Basic
 * Authorization header is decoded into a name and password and checked against the approved app
 * users from ConfigManager through CryptoEngine.VerifyMd5Hash; on a match a claims principal
 * carrying name, user ID and role is attached to the request. Any other Authorization header goes
 * through IsAuthorize, which reads it as an OWIN ticket with TicketDataFormat and
 * MachineKeyProtector and checks its expiry. Requests with no such header pass only when
 * AllowAnonymous is present. Setting filterContext.Response is what stops the request before the
 * action runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Security;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.OAuth;
using SCIM.ErrorHandling;
using SCIM.Helpers;
using SCIM.Models;
using System.Security.Claims;

namespace SCIM.Extensions
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class AuthorizationFilter : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Picks 401 over 403 only for a failed non-Basic token and for caught exceptions; the
        /// Basic and no-header branches always answer 401.
        /// </summary>
        public bool SCIMEndpoint { get; set; }
        /// <summary>
        /// Header name looked up in the request's header list to choose the token branch.
        /// </summary>
        private const string _authorizedToken = "Authorization";

        public AuthorizationFilter()
        {}
        
        public override async System.Threading.Tasks.Task OnAuthorizationAsync(HttpActionContext filterContext, CancellationToken cancellationToken)
        {
            try
            {
                string authToken = null;
                System.Net.Http.Headers.AuthenticationHeaderValue authorization = filterContext.Request.Headers.Authorization;
                
                // The scheme comparison is ordinal, so "basic" in another case falls through to
                // the token branch instead.
                if (authorization != null && authorization.Scheme == "Basic")
                {
                    authToken = authorization.Parameter;
                    if (string.IsNullOrEmpty(authToken))
                    {
                        filterContext.Response = GetErrorResponse(filterContext, HttpStatusCode.Unauthorized);
                        return;
                    }
                    
                    // Invalid Base64 throws FormatException, which the outer catch turns into the
                    // error response; Encoding.Default is the system ANSI code page on .NET
                    // Framework.
                    authToken = Encoding.Default.GetString(Convert.FromBase64String(authToken));
                    // Splitting into at most two parts lets the password contain colons:
                    // "alice:pa:ss" gives "alice" and "pa:ss".
                    string[] split = authToken.Split(new[] { ':' }, 2);
                    if (split.Length < 2)
                    {
                        filterContext.Response = GetErrorResponse(filterContext, HttpStatusCode.Unauthorized);
                        return;
                    }
                    string UserName = split[0];
                    string Password = split[1];
                    var users = await ConfigManager.GetAppUsers();
                    // Names match case-insensitively, unapproved users are skipped, and the first
                    // match wins if several share a name.
                    var user = users.FirstOrDefault(u => u.UserName != null && u.UserName.ToLower() == UserName.ToLower() && u.Approved);
                    if (user == null || !CryptoEngine.VerifyMd5Hash(Password, user.Password))
                    {
                        filterContext.Response = GetErrorResponse(filterContext, HttpStatusCode.Unauthorized);
                        return;
                    }
                    else
                    {
                        var claims = new List<Claim>
                        {
                                     new Claim(ClaimTypes.Name, user.UserName),
                                     new Claim("UserID",Convert.ToString(user.Id)),
                                     new Claim(ClaimTypes.Role,Convert.ToString(user.Role))
                        };
                        // A non-empty authentication type makes IsAuthenticated true; setting the
                        // principal in all three places lets Web API, thread-based and System.Web
                        // code see the same user.
                        var identity = new ClaimsIdentity(claims, "Basic");
                        var principal = new ClaimsPrincipal(identity);
                        filterContext.RequestContext.Principal = principal;
                        Thread.CurrentPrincipal = principal;                        
                        HttpContext.Current.User= principal;
                        

                    }
                }
   
                else if (filterContext.Request.Headers.SingleOrDefault(x => x.Key == _authorizedToken).Key != null)
                {
                    if (!IsAuthorize(filterContext))
                    {
                        filterContext.Response = GetErrorResponse(filterContext, SCIMEndpoint ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden);
                        return;
                    }
                   
                }
                else if (!SkipAuthorization(filterContext))
                {
                    filterContext.Response = GetErrorResponse(filterContext, HttpStatusCode.Unauthorized);
                }
             }
            catch (Exception)
            {
                filterContext.Response = GetErrorResponse(filterContext, SCIMEndpoint ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden);
                return;
            }
            base.OnAuthorization(filterContext);
        }

       

        /// <summary>
        /// Depends on an earlier authentication filter having set an authenticated ClaimsIdentity;
        /// otherwise it returns false without reading the token.
        /// </summary>
        private bool IsAuthorize(HttpActionContext filterContext)
        {
            bool isAuthorized = false;
            var identity = (ClaimsIdentity)filterContext.RequestContext.Principal.Identity;
            if (identity.IsAuthenticated)
            {
                try
                {
                    var dataFormat = new TicketDataFormat(new MachineKeyProtector());
                    // A token that cannot be unprotected leads to an exception here or at
                    // ticket.Properties, and the catch returns false.
                    var ticket = dataFormat.Unprotect(filterContext.Request.Headers.Authorization.Parameter);

                    // Tickets with no expiry count as valid; only a set expiry in the past rejects
                    // the token.
                    if (ticket.Properties.ExpiresUtc != null && (ticket.Properties.ExpiresUtc < DateTimeOffset.UtcNow))
                        isAuthorized = false;
                    else
                        isAuthorized = true;
                }
                catch (Exception)
                {
                    isAuthorized = false;
                }
            }

            return isAuthorized;
        }

        /// <summary>
        /// Wraps a ScimError with the SCIMUnauthorized detail, strips empty JSON children, and
        /// returns it with the given status.
        /// </summary>
        public HttpResponseMessage GetErrorResponse(HttpActionContext filterContext, HttpStatusCode status)
        {
            return filterContext.Request.CreateResponse(status, JsonHelper.RemoveEmptyChildren(
                Newtonsoft.Json.Linq.JToken.FromObject(new ScimError(status, null, ScimErrorDetail.SCIMUnauthorized()))));
        }

        /// <summary>
        /// Whether has [AllowAnonymous] attribute
        /// </summary>
        private static bool SkipAuthorization(HttpActionContext actionContext)
        {
            return actionContext.ActionDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any() || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any();
        }
    }

    /// <summary>
    /// Lets TicketDataFormat read access tokens through MachineKey; the purpose strings must match
    /// those the tokens were protected with or unprotecting fails.
    /// </summary>
    internal class MachineKeyProtector : IDataProtector
    {
        private readonly string[] _purpose =

          { typeof(OAuthAuthorizationServerMiddleware).Namespace, "Access_Token", "v1" };

        public byte[] Protect(byte[] userData)
        {
            // Only reading tokens is supported here.
            throw new NotSupportedException();
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return System.Web.Security.MachineKey.Unprotect(protectedData, _purpose);
        }
    }
}
