/*
 * Lets an Admin caller test connection settings for a remote endpoint. The supplied base URI,
 * credentials, domain and platform URL are posted through HTTPClientHelper.PostVerifyEndpoint, and
 * a successful reply is passed back with its status. On a 404 the check is retried as a GET to the
 * verify path with only the user name and password.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCIM.ErrorHandling;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SecretServer.Model;
using System.Net;

namespace SCIM.Controllers
{
    [Log]
    [Authorize(Roles = "Admin")]
    [Route("[controller]")]
    public class VerifyEndpointController : Controller
    {
        private readonly HTTPClientHelper _httpClientHelper;
        public VerifyEndpointController(HTTPClientHelper httpClientHelper)
        {
            _httpClientHelper = httpClientHelper;
        }

        /// <summary>
        /// A null body gets ObjectNotNull. Invalid model state returns the plain list of error
        /// messages rather than a SCIM error.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] SSEndpoint endpoint)
        {
            if (endpoint == null)
                return await Task.FromResult(new BadRequestObjectResult(ScimErrorDetail.ObjectNotNull(string.Empty)));
            string endPoint;
            if (ModelState.IsValid)
            {
                endPoint = ScimConstants.SS_URL.SS_Token_EndPoint;
                if(Convert.ToString(endpoint.BaseURI).EndsWith("/"))
                {
                    endPoint = endPoint.Substring(1);
                }

                HttpResponseMessage result = await _httpClientHelper.PostVerifyEndpoint(Convert.ToString(endpoint.BaseURI), endpoint.UserName, endpoint.Password, endpoint.Domain, endpoint.PlatformURL);

                if (result.IsSuccessStatusCode)
                {
                    return new ObjectResult(JsonConvert.DeserializeObject<dynamic>(await result.Content.ReadAsStringAsync())) { StatusCode = (int)result.StatusCode };
                }
                if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    endPoint = ScimConstants.SS_URL.VERIFY_ENDPOINT;
                    // The first character of the verify path is dropped when the base URI already
                    // ends with "/".
                    if (Convert.ToString(endpoint.BaseURI).EndsWith("/"))
                    {
                        endPoint = endPoint.Substring(1);
                    }

                    HttpResponseMessage response = await _httpClientHelper.GetVerifyEndpoint(Convert.ToString(endpoint.BaseURI),endPoint, endpoint.UserName, endpoint.Password);
                    // The fallback's body and status code are returned whatever they are, success
                    // or failure.
                    return new ObjectResult(JsonConvert.DeserializeObject<dynamic>(await response.Content.ReadAsStringAsync())) { StatusCode = (int)response.StatusCode };
                }
                // Failures of the first call other than 404 become 400 through SSError.
                var ssError = await ConfigManager.SSError(result);
                
                return  await Task.FromResult(new BadRequestObjectResult(ssError));
            }
            List<string> errorList = new List<string>();
            foreach (var item in ModelState)
            {
                foreach (var error in item.Value.Errors)
                {
                    errorList.Add(error.ErrorMessage);
                }
            }
            return await Task.FromResult(new BadRequestObjectResult(errorList));
        }
    }
}
