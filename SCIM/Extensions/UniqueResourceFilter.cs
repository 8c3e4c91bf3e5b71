/*
 * Checks and rewrites controller action arguments before the action runs, and can answer the
 * request itself instead. For the users and groups controllers, unless the first argument is a
 * query-options object, it resolves endpoint URLs from the caller's claims and configuration and
 * fetches the resource externally. A returned status can end the request with that status or a
 * no-content result; otherwise the fetched content replaces the "user" or "group" argument. The
 * first argument is then either an identifier, resolved to an internal id and checked against the
 * controller's schema, or query options, whose filter is rewritten.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.ErrorHandling;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using SCIM.SailPoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SCIM.Extensions
{
    public class UniqueResourceFilter : System.Attribute, IAsyncActionFilter
    {
        private readonly ConfigManager _configManager;
        private readonly HTTPClientHelper _httpClientHelper;
        /// <summary>
        /// The constructor takes service objects, which attribute syntax can't pass as constant
        /// arguments, so a container or filter factory must create the filter.
        /// </summary>
        public UniqueResourceFilter(ConfigManager configManager, HTTPClientHelper httpClientHelper)
        {
            _configManager = configManager;
            _httpClientHelper = httpClientHelper;
        }

        public bool AllowMultiple => true;

        public async Task OnActionExecutionAsync(ActionExecutingContext actionContext, ActionExecutionDelegate next)
        {
            // Only these argument names are treated as resource identifiers that must resolve to a
            // known resource.
            string[] keys = { "userId", "groupId", "containerId", "privilegedDataId", "permissionId", "roleId" };

            // The cast throws if the controller doesn't derive from ControllerBase; the lowercased
            // name is matched against "users", "groups" and the ResourcesKeys table.
            string controllerName = ((ControllerBase)actionContext.Controller).ControllerContext.ActionDescriptor.ControllerName.ToLower();
            // Only the first action argument is inspected; with no arguments this is a default
            // pair whose key and value are both null.
            var parameter = actionContext.ActionArguments.FirstOrDefault();
            var httpMethod = actionContext.HttpContext.Request.Method;
            var parameterId = parameter.Value;
            if (controllerName == "users" && !(parameterId is ScimQueryOptions))
            {
                Dictionary<string, string> configs = await GetBaseUrl(actionContext);
                dynamic user = await SailPointUser.GetUsersAsync(actionContext.ActionArguments, new HttpMethod(httpMethod), configs["SSBaseUrl"], configs["PlatformURL"], _httpClientHelper);
                if (user != null)
                {
                    // A no-content status ends the request here, before the action and before any
                    // identifier check.
                    if ((HttpStatusCode)user.StatusCode == HttpStatusCode.NoContent)
                    {
                        actionContext.Result = new NoContentResult();
                        return;
                    }
                    // A nonzero status with content means the lookup produced the response itself,
                    // so it is sent with that status and empty JSON children removed.
                    if (user.StatusCode != 0 && user.Content != null)
                    {
                        actionContext.Result = new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject((EnterpriseUserExtension)user.Content))) { StatusCode = (int)user.StatusCode };
                        return;
                    }
                    // Otherwise the fetched content, even when null, replaces the action's "user"
                    // argument.
                    actionContext.ActionArguments["user"] = user.Content;
                }
            }
            else if (controllerName == "groups" && !(parameterId is ScimQueryOptions))
            {
                Dictionary<string, string> configs = await GetBaseUrl(actionContext);
                dynamic group = await SailPointGroup.GetGroupsAsync(actionContext.ActionArguments, new HttpMethod(httpMethod), configs["SSBaseUrl"], configs["PlatformURL"], _httpClientHelper);
                if (group != null)
                {
                    if ((HttpStatusCode)group.StatusCode == HttpStatusCode.NoContent)
                    {
                        actionContext.Result = new NoContentResult();
                        return;
                    }
                    if (group.StatusCode != 0 && group.Content != null)
                    {
                        actionContext.Result = new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject((Group)group.Content))) { StatusCode = (int)group.StatusCode };
                        return;
                    }
                    actionContext.ActionArguments["group"] = group.Content;
                }
            }
            // A null key from an empty argument list fails this check, and null is not query
            // options, so such requests go straight to the action.
            if (keys.Contains(parameter.Key))
            {
                string id = Convert.ToString(parameterId);
                UniqueResource resource = UniqueResource.GetInstance(id);
                // An unknown identifier is logged and answered with a 404 SCIM error body.
                if (resource == null)
                {
                    await LogManager.Add(ScimErrorDetail.NotFound(id), System.Net.HttpStatusCode.BadRequest);
                    actionContext.Result = new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(
                    new ScimError(System.Net.HttpStatusCode.NotFound, null, ScimErrorDetail.NotFound(id))))) { StatusCode = 404 };
                    return;
                }
                else if (ScimConstants.ResourcesKeys.ContainsKey(controllerName) && ScimConstants.ResourcesKeys[controllerName] == resource.Schema)
                {
                    // The action receives the resource's internal Id, not the identifier from the
                    // route.
                    actionContext.ActionArguments[parameter.Key] = resource.Id;
                }
                else
                {
                    await LogManager.Add(ScimErrorDetail.NotFound(id), System.Net.HttpStatusCode.BadRequest);
                    actionContext.Result = new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(
                    new ScimError(System.Net.HttpStatusCode.NotFound, null, ScimErrorDetail.NotFound(id))))) { StatusCode = 404 };
                    return;
                }
            }
            else if (parameterId is ScimQueryOptions)
            {
                ScimQueryOptions queryOptions = parameterId as ScimQueryOptions;
                if (!string.IsNullOrEmpty(queryOptions.Filter))
                {
                    // An empty or null filter is left as it is; any other filter is rewritten so
                    // its identifiers refer to internal resources.
                    queryOptions.Filter = UniqueResource.GetUniqueResourceFilter(queryOptions.Filter);
                }
                actionContext.ActionArguments[parameter.Key] = queryOptions;
            }

            await next();

        }

        private async Task<Dictionary<string, string>> GetBaseUrl(ActionExecutingContext actionContext)
        {
            var claimsIdentity = actionContext.HttpContext.User.Identity as ClaimsIdentity;
            // Throws if the caller's identity has no "SSBaseUrl" claim, because FindFirst returns
            // null.
            string ssBaseUrl = claimsIdentity.FindFirst("SSBaseUrl").Value;
            List<SSEndpoint> ssEndpoints = await _configManager.GetSSEndpoints();
            // The claim is matched case-insensitively, so "HOST" and "host" select the same
            // endpoint; a missing match leaves ssEndpoint null and the next lines throw.
            SSEndpoint ssEndpoint = ssEndpoints.Find(x => x.BaseURI.ToUpperInvariant() == ssBaseUrl.ToUpperInvariant());
            Dictionary<string, string> configs = new Dictionary<string, string>();
            // The value from ConfigManager.GetMethod() is prefixed to each configured URL; with
            // prefix "p" and BaseURI "b" the entry is "pb".
            configs.Add("SSBaseUrl", await ConfigManager.GetMethod() + ssEndpoint.BaseURI);
            // PlatformURL stays empty when the endpoint has none configured, rather than becoming
            // the prefix alone.
            configs.Add("PlatformURL", !string.IsNullOrEmpty(ssEndpoint.PlatformURL) ? await ConfigManager.GetMethod() + ssEndpoint.PlatformURL : "");
            return configs;
        }

    }

}
