/*
 * Exposes HTTP actions under the SSEndpoint route that read and maintain the SS endpoint records
 * held by the injected ConfigManager. Each action fetches or changes the list through that manager
 * and maps the result to 200, 201 on creation, 400 on bad input or a failed manager call, or 404
 * for an unknown id. The parameterless Get and the NonAction helper choose the record matching the
 * caller's SSBaseUrl claim, so they need an authenticated request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using scim;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [Log]
    [Route("SSEndpoint")]
    [Authorize]
    public class SSEndpointController : Controller
    {
        private readonly ConfigManager _configManager;
        public SSEndpointController(ConfigManager configManager)
        {
            _configManager = configManager;
        }

        /// <summary>
        /// Beyond the class-level Authorize, this action needs the Admin role, so only admins get
        /// the "Working!" reply.
        /// </summary>
        [HttpGet]
        [Route("TokenTest")]
        [Authorize(Roles = "Admin")]
        public IActionResult TokenTest()
        {
            return Ok("Working!");
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("SecretServerList")]
        public async Task<IActionResult> SecretServerList()
        {
            var ssList = await _configManager.GetSSEndpoints();
            // Each endpoint gives one string, its PlatformURL when set and otherwise its BaseURI.
            return new OkObjectResult(ssList.Select(x => string.IsNullOrEmpty(x.PlatformURL) ? x.BaseURI : x.PlatformURL).ToList());
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var ssEndpoint = await GetSSEndpoint();
            return new OkObjectResult(ssEndpoint);
        }

        [HttpGet]
        [Route("GetEndpointsByServerUrl")]
        public async Task<IActionResult> Get(string serverUrl)
        {
            if (string.IsNullOrEmpty(serverUrl))
                return new BadRequestObjectResult(SecretServer.Model.SSErrorType.Baseurl_Required);
            var ssList = await _configManager.GetSSEndpoints();
            // Because && binds tighter than ||, a record matches when its BaseURI equals serverUrl
            // and it has no PlatformURL, or when its PlatformURL equals serverUrl, both ignoring
            // case; so a record with BaseURI "a" and PlatformURL "b" is returned for "b" but not
            // for "a".
            return new OkObjectResult(ssList.FindAll(x => x.BaseURI.ToUpperInvariant() == serverUrl.ToUpperInvariant() && string.IsNullOrEmpty(x.PlatformURL) || x.PlatformURL?.ToUpperInvariant() == serverUrl.ToUpperInvariant()));
        }

        [HttpGet]
        [Route("{id}")]
        public async Task<IActionResult> GetById(string id)
        {
            var ssList = await _configManager.GetSSEndpoints();
            var ssEndpoint = ssList.FirstOrDefault(u => u.Id == id);
            if (ssEndpoint != null)
            {
                return new OkObjectResult(ssEndpoint);
            }

            return new NotFoundObjectResult("UserId" + id);
        }
       
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] SSEndpoint ssEndpoint)
        {
            if (ModelState.IsValid)
            {
                var newSSEndpoint = await _configManager.AddSSEndpoint(ssEndpoint);
                if (newSSEndpoint != null)
                {
                    return new ObjectResult(newSSEndpoint) { StatusCode = (int)HttpStatusCode.Created };
                }
            }

            // Reached when model validation fails or the manager returns null; the submitted body
            // is echoed back.
            return new BadRequestObjectResult(ssEndpoint);

        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Put(string id, [FromBody] SSEndpoint ssEndpoint)
        {
            if (ModelState.IsValid)
            {
                var returnedSSEndpoint = await _configManager.UpdateSSEndpoint(id, ssEndpoint);
                if (returnedSSEndpoint != null)
                {
                    return new OkObjectResult(returnedSSEndpoint);
                }
            }

            return new BadRequestObjectResult(ssEndpoint);
        }

        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var done = await _configManager.RemoveSSEndpoint(id);
                if (done) return new OkObjectResult("SS Endpoint Deleted Successfully");
            }
            // Both an empty id and a false result from RemoveSSEndpoint end here.
            return new BadRequestObjectResult(HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// NonAction keeps this helper out of routing. With a baseURL it compares each BaseURI
        /// against that URL after ConfigManager.RemoveHttp; otherwise it compares against the
        /// current user's SSBaseUrl claim. Comparisons ignore case, and Find yields null when
        /// nothing matches.
        /// </summary>
        [NonAction]
        internal async Task<SSEndpoint> GetSSEndpoint(string baseURL = "")
        {
            var endpoints = await _configManager.GetSSEndpoints();
            if (!string.IsNullOrEmpty(baseURL))
            {
                return endpoints.Find(x => x.BaseURI.ToUpperInvariant() == ConfigManager.RemoveHttp(baseURL).ToUpperInvariant());
            }
            else
            {
                var identity = HttpContextHelper.Current.User.Identity as ClaimsIdentity;
                // The claim must be present: if FindFirst returns null, reading Value throws.
                var ssBaseUrl = identity.FindFirst("SSBaseUrl")!.Value;
                return endpoints.Find(x => x.BaseURI.ToUpperInvariant() == ssBaseUrl.ToUpperInvariant());
            }
        }
    }
}
