/*
 * Serves the v2/ContainersPermissions routes by forwarding each request to a
 * ContainerPermissionsController resolved from the request's service provider. Every action
 * resolves that controller, hands it this controller's context through WithContext, and returns
 * whatever result it produces, so all the permission logic lives in the resolved controller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.ContainerPermissions;
using SCIM.Querying;
using SCIMConnector;
using SCIMConnector.Models.Patch;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    /// <summary>
    /// These attributes apply to every action here: callers need the Application role, and both
    /// service filters are resolved from dependency injection, so they must be registered there.
    /// </summary>
    [Log]
    [Route("v2/ContainersPermissions")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    public class ContainersPermissionsController : BaseController
    {
        /// <summary>
        /// The constructor only passes its dependencies to BaseController; the actions never use
        /// them directly.
        /// </summary>
        public ContainersPermissionsController(ConfigManager configManager, HTTPClientHelper httpClientHelper,
                SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
        }

        /// <summary>The resolved controller serves this request: it gets its context (user, claims).</summary>
        [NonAction]
        private ContainerPermissionsController WithContext(ContainerPermissionsController controller)
        {
            // A controller resolved from services rather than created by MVC starts with an empty
            // context, so without this step its Request and User would not reflect the current
            // call.
            controller.ControllerContext = ControllerContext;
            return controller;
        }

        [Route("{permissionId}")]
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get(string permissionId)
        {
            // GetRequiredService throws if ContainerPermissionsController is not registered,
            // failing the request instead of returning null.
            return await WithContext(Request.HttpContext.RequestServices.GetRequiredService<ContainerPermissionsController>()).Get(permissionId);
        }

        /// <summary>
        /// With no route template, this matches the bare collection path, and query-string values
        /// bind into the options.
        /// </summary>
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
        {
            return await WithContext(Request.HttpContext.RequestServices.GetRequiredService<ContainerPermissionsController>()).Get(options);
        }

        [AcceptVerbs("POST")]
        public async Task<IActionResult> Post([FromBody] ContainerPermission permission)
        {
            return await WithContext(Request.HttpContext.RequestServices.GetRequiredService<ContainerPermissionsController>()).Post(permission);
        }

        /// <summary>
        /// OPTIONS requests to an id path are also routed here and handled as a Put.
        /// </summary>
        [Route("{permissionId}")]
        [AcceptVerbs("PUT", "OPTIONS")]
        public async Task<IActionResult> Put(string permissionId, [FromBody] ContainerPermission permission)
        {
            return await WithContext(Request.HttpContext.RequestServices.GetRequiredService<ContainerPermissionsController>()).Put(permissionId, permission);
        }

        [Route("{permissionId}")]
        [HttpPatch]
        public async Task<IActionResult> Patch(string permissionId, [FromBody] PatchRequest patchRequest)
        {
            return await WithContext(Request.HttpContext.RequestServices.GetRequiredService<ContainerPermissionsController>()).Patch(permissionId, patchRequest);
        }

        [Route("{permissionId}")]
        [HttpDelete]
        public async Task<IActionResult> Delete(string permissionId)
        {
            return await WithContext(Request.HttpContext.RequestServices.GetRequiredService<ContainerPermissionsController>()).Delete(permissionId);
        }
    }
}
