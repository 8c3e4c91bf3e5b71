/*
 * Handles a request to open a secret access request on a configured Secret Server endpoint. Post
 * resolves the caller's base URL to a configured endpoint, adds the scheme recorded for its host,
 * and signs in with the caller's credentials. On success it calls CreateSecretAccessRequest, which
 * posts a new request only when none is pending for the endpoint's secret. The cached token is
 * reset before sign-in and after every path that follows a successful sign-in.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SecretServer.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;


namespace SCIM.Controllers
{
    [Route("SecretAccessRequest")]

    [ApiController]
    public class SecretAccessRequestController : ControllerBase
    {
        /// <summary>
        /// Supplies the configured Secret Server endpoints and the error-mapping helpers used
        /// below.
        /// </summary>
        readonly ConfigManager _configManager;
        readonly HTTPClientHelper _httpClientHelper;
        public SecretAccessRequestController(ConfigManager configManager, HTTPClientHelper httpClientHelper)
        {
            _configManager = configManager;
            _httpClientHelper = httpClientHelper;
        }

        #region
        [HttpPost]
        [AllowAnonymous]
        [Produces("application/json")]
        public async Task<object> Post([FromBody] SSEndpoint accessRequest)
        {
            // Strips the scheme so the lookups compare bare host strings, matching
            // case-insensitively.
            accessRequest.BaseURI = ConfigManager.RemoveHttp(accessRequest.BaseURI);
            List<SSEndpoint> lstEndpoint = await _configManager.GetSSEndpoints();
            var endpoint = lstEndpoint.Find(u => u.BaseURI.ToUpperInvariant() == accessRequest.BaseURI.ToUpperInvariant());
            if (endpoint == null)
            {
                // Falls back to matching the platform URL when no endpoint's base URL matches.
                endpoint = lstEndpoint.Find(u => u.PlatformURL?.ToUpperInvariant() == accessRequest.BaseURI.ToUpperInvariant());
            }
            // The endpoint must be known and have an entry in the HTTPS map; otherwise the request
            // is logged and rejected before any sign-in is tried.
            if (endpoint != null && Startup.SSHttpsEnabled.ContainsKey(endpoint.BaseURI))
            {
                endpoint.BaseURI = (Startup.SSHttpsEnabled[endpoint.BaseURI] ? "https://" : "http://") + endpoint.BaseURI;
            }
            else
            {
                await LogManager.Add(SSErrorType.Invalid_SS_BaseUrl.Message, HttpStatusCode.BadRequest, null);
                return new BadRequestObjectResult(SSErrorType.Invalid_SS_BaseUrl);
            }
            if (!string.IsNullOrEmpty(endpoint.PlatformURL))
            {
                endpoint.PlatformURL = (Startup.SSHttpsEnabled[endpoint.PlatformURL] ? "https://" : "http://") + endpoint.PlatformURL;
            }
            // Clears any cached token first, so the sign-in below yields a token tied to the
            // caller's own credentials.
            _httpClientHelper.ResetSecretServerToken(endpoint.BaseURI, endpoint.PlatformURL);

            // Only the outcome matters here: success goes on to create the request, 503 is
            // reported as unavailable, and any other failure as unauthorized.
            HttpResponseMessage response = await this._httpClientHelper.GetToken(endpoint.BaseURI, accessRequest.UserName, accessRequest.Domain, accessRequest.Password, endpoint.PlatformURL, true);


            if (response.IsSuccessStatusCode)
            {
                // A result that is not an SSErrorType, including null, counts as success and gives
                // 201.
                dynamic res = await CreateSecretAccessRequest(endpoint);
                if (res is SSErrorType ssError)
                {
                    _httpClientHelper.ResetSecretServerToken(endpoint.BaseURI, endpoint.PlatformURL);
                    return new BadRequestObjectResult(ssError);
                }
                _httpClientHelper.ResetSecretServerToken(endpoint.BaseURI, endpoint.PlatformURL);
                ObjectResult objectResult = new ObjectResult("Secret access request send.");
                objectResult.StatusCode = (int)HttpStatusCode.Created;
                return objectResult;
            }
            else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                return new BadRequestObjectResult(SSErrorType.ServiceUnavailable);
            }
            else
            {
                return new BadRequestObjectResult(SSErrorType.Unauthorized);
            }
        }
        #endregion
    
        [NonAction]
        private async Task<object> CreateSecretAccessRequest(SSEndpoint endpoint)
        {
            // Reads existing access requests filtered by the endpoint's secret id, so a duplicate
            // pending request is not created.
            HttpResponseMessage response = await this._httpClientHelper.GetURI(new Uri(endpoint.BaseURI + string.Format(ScimConstants.SS_URL.SS_FilterSecretAccessRequestBySecretId, endpoint.SecretId)), endpoint.BaseURI, endpoint.PlatformURL);
            if (response.IsSuccessStatusCode)
            {

                var accessRequestSummary = Newtonsoft.Json.JsonConvert.DeserializeObject<SecretServerSecretAccessRequestSummaryRequestResponse>(response.Content.ReadAsStringAsync().Result);
                // A new request is posted only if no record for this secret has the status
                // "Pending".
                if (!accessRequestSummary.Records.Exists(x => x.SecretId == endpoint.SecretId && x.Status == "Pending"))
                {

                    //Create new request

                    SecretServerSecretAccessRequest requestObject = new SecretServerSecretAccessRequest();
                    requestObject.SecretId = endpoint.SecretId;
                    // The request window runs from now (UTC) to two days later.
                    requestObject.ExpirationDate = DateTime.UtcNow.AddDays(2);
                    requestObject.RequestComment = "Access secret for login into SCIM";
                    requestObject.StartDate = DateTime.UtcNow;
                    string dataJSON = JsonConvert.SerializeObject(requestObject);
                    response = await this._httpClientHelper.PostJSONURI(new Uri(endpoint.BaseURI + ScimConstants.SS_URL.SS_SecretAccessRequest), dataJSON, endpoint.BaseURI, endpoint.PlatformURL);

                    if (!response.IsSuccessStatusCode)
                    {

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            JObject jsonObject = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync());
                            // A failure that is only about the notification email is returned as
                            // null, so the caller reports success.
                            if (Convert.ToString(jsonObject["errorCode"]) == "SecretAccessRequestEmailFailedMessageExpanded")
                            {
                                return null;
                            }
                            else
                            {
                                return await ConfigManager.SSError(response);
                            }

                        }
                        else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            return SSErrorType.ServiceUnavailable;
                        }
                        else
                        {
                            return await ConfigManager.SSError(response);
                        }

                    }

                }
                else
                {
                    await LogManager.Add(SSErrorType.SecretApprovalPending.Message, HttpStatusCode.BadRequest, null);
                    // Builds a fresh error with an empty third argument instead of returning the
                    // shared SecretApprovalPending instance.
                    return new SSErrorType(SSErrorType.SecretApprovalPending.Type, SSErrorType.SecretApprovalPending.Message, "");
                }
                // Null tells Post that the request was created or treated as created.
                return null;

            }
            else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // Logged as BadRequest although the error returned is ServiceUnavailable.
                await LogManager.Add(SSErrorType.ServiceUnavailable.Message, HttpStatusCode.BadRequest, null);
                return SSErrorType.ServiceUnavailable;
            }
            else
            {
                return await ConfigManager.SSError(response);
            }
        }

    }

}
