/*
 * Handles SCIM writes, deletes and field reads for privileged data by calling an SS backend over
 * HTTP. POST and PUT both look up the configured SS endpoint and pass the request to
 * CreateUpdateSecret. CreateUpdateSecret fills in a default folder id and hands off to
 * CreateOrPatchOrPut. PATCH answers 501. DELETE maps backend failures to SCIM errors. The two
 * GetFields overloads return unencrypted field data, either for one URN id or for the records a
 * SCIM query selects.
 */
#nullable disable
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecretServer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SCIM.Models.PrivilegedData;
using SCIM.Models;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Querying;
using SCIMConnector.Models.Patch;

namespace SCIM.Controllers
{
    public partial class PrivilegedDataController : BaseController
    {
        #region POST Method
        [HttpPost, AcceptVerbs("POST")]
        public async Task<IActionResult> Post([FromBody] PrivilegedDataExtension privilegedDataExtension)
        {
            // The base URL has its scheme stripped before the endpoint lookup. If no endpoint is
            // found, baseURI is null and is passed on as null.
            SSEndpoint sSEndpoint = await _configManager.SSEndpoint(ConfigManager.RemoveHttp(await SSBaseUrl()));
            string baseURI = sSEndpoint?.BaseURI;
            string folderId = privilegedDataExtension.CustomPrivilegeddata.folderId;
            string siteId = privilegedDataExtension.CustomPrivilegeddata.siteId;

            // Secret id "0" marks a create. The helper yields either a PrivilegedDataExtension or
            // an IActionResult error. Errors are returned unchanged, and success becomes 201.
            var result = await CreateUpdateSecret(baseURI, folderId, privilegedDataExtension, "0", "Post","", siteId);
            if (!(result is PrivilegedDataExtension))
                return result;
            else
                return new ObjectResult((PrivilegedDataExtension)result) { StatusCode = 201 };


        }
        #endregion

        #region PUT Method
        [HttpPut, AcceptVerbs("PUT"), Route("{privilegedDataId}")]
        public async Task<IActionResult> Put(string privilegedDataId, [FromBody] PrivilegedDataExtension privilegedDataExtension)
        {
            SSEndpoint sSEndpoint = await _configManager.SSEndpoint(ConfigManager.RemoveHttp(await SSBaseUrl()));
            string baseURI = sSEndpoint?.BaseURI;
            string folderId = privilegedDataExtension.CustomPrivilegeddata.folderId;
            string siteId = privilegedDataExtension.CustomPrivilegeddata.siteId;
            // The route id becomes the secret id. Success answers 200 rather than the 201 used by
            // POST.
            var result = await CreateUpdateSecret(baseURI, folderId, privilegedDataExtension, privilegedDataId, "Put","", siteId);
            if (!(result is PrivilegedDataExtension))
                return result;
            else
                return new ObjectResult((PrivilegedDataExtension)result) { StatusCode = 200 };


        }
        #endregion

        #region CommonPost-Put
        /// <summary>
        /// The result is dynamic because callers receive either a PrivilegedDataExtension or an
        /// IActionResult and test which one came back.
        /// </summary>
        [NonAction]
        private async Task<dynamic> CreateUpdateSecret(string baseURI, string folderId, PrivilegedDataExtension privilegedDataExtension,
            string secretId, string requestType, string requestSecretType, string siteId)
        {

            bool result = false;
            if (string.IsNullOrEmpty(folderId))
            {

                // Without a requested folder, the endpoint's configured FolderId is used, and a
                // missing endpoint or FolderId gives 0. For example, FolderId 15 writes "15" into
                // the request, while 0 writes an empty string so no folder is sent on.
                folderId = Convert.ToString((await _configManager.SSEndpoint(ConfigManager.RemoveHttp(baseURI)))?.FolderId ?? 0);
                if (Convert.ToInt32(folderId) == 0)
                {
                    privilegedDataExtension.CustomPrivilegeddata.folderId = "";
                }
                else
                {
                    privilegedDataExtension.CustomPrivilegeddata.folderId = folderId;
                }
            }


            // The folder id is read back from the request object, so a defaulted 0 arrives here as
            // an empty string rather than "0".
            return await CreateOrPatchOrPut(requestType, privilegedDataExtension.CustomPrivilegeddata.folderId, secretId, siteId, privilegedDataExtension);
        }
        #endregion

        #region Patch
        [HttpPatch, Route("{privilgedDataId}")]
        public async Task<IActionResult> Patch(string privilgedDataId, [FromBody] PatchRequest privilegedData)
        {
            // PATCH is not supported and answers 501 Not Implemented without reading the body.
            var response = new StatusCodeResult((int)HttpStatusCode.NotImplemented);
            return await Task.FromResult(response);
        }
        #endregion

        #region Delete
        [HttpDelete, Route("{privilegedDataId}")]
        public async Task<IActionResult> Delete(string privilegedDataId)
        {
            // deleting secret
            Uri uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + privilegedDataId);
            // The delete targets the same resource path used for creation, with the id appended to
            // it.
            var response = await _httpClientHelper.DeleteURI(uri, await SSBaseUrl(), await PlatformBaseUrl());
            if (response.IsSuccessStatusCode)
            {
                return new NoContentResult();
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // A 400 carries an SS error body. An access-denied type maps to an access-denied
                // response, and any other 400 is reported as not found for the full URN.
                var error = await ConfigManager.SSError(response);
                if (error.Type == "API_AccessDenied")
                    return await AccessDenied();
                else
                    return await ResourceNotFound("urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + privilegedDataId, "");
            }
            else
                return await SSErrorResponse(response);
        }
        #endregion

        #region GetByIndex
        /// <summary>
        /// The constraint only admits ids made of the PrivilegedData URN prefix followed by digits,
        /// for example "...PrivilegedData:42".
        /// </summary>
        [HttpGet("GetFields/{privilegedDataId:regex(^urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:\\d+$)}/{slugname?}")]
        public async Task<IActionResult> GetFields([FromRoute] string privilegedDataId, [FromRoute] string slugname)
        {
            if (!ModelState.IsValid)
                return await InvalidValue(String.Join(", ", ModelState.Where(ms => ms.Value.Errors.Count > 0).SelectMany(ms => ms.Value.Errors.Select(error => error.ErrorMessage))));


            // An IActionResult here is an error and is passed through. Any other result is
            // serialized with empty children removed.
            var result = await GetUnencryptedFields(privilegedDataId, slugname);

            if (result is IActionResult)
                return result;
            else
            {
                return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(result))));

            }


        }
        #endregion

        #region GetByDisplayname
        [HttpGet("GetFields/{slugname?}")]
        public async Task<IActionResult> GetFields([FromRoute] string slugname, [FromQuery] ScimQueryOptions options)
        {
            if (!ModelState.IsValid)
                return await InvalidValue(String.Join(", ", ModelState.Where(ms => ms.Value.Errors.Count > 0).SelectMany(ms => ms.Value.Errors.Select(error => error.ErrorMessage))));

            // The SCIM query runs first to find which records the caller's filter selects. Non-OK
            // query results are returned as they are.
            IActionResult result = await Query(options);
            if (result is OkObjectResult)
            {
                // The query's Resources JSON is round-tripped into PrivilegedData objects only to
                // obtain their ids.
                var list = JsonConvert.DeserializeObject<List<PrivilegedData>>(((result as OkObjectResult).Value as ScimListResponse).Resources.ToString());

                // With id "0", the result is used as a list of extensions, which is then narrowed
                // to the queried ids.
                var accountResult = await GetUnencryptedFields("0", slugname);
                if (accountResult is IActionResult)
                    return accountResult;
                List<PrivilegedDataExtension> privilegedDataExtensions = accountResult;
                List<PrivilegedDataExtension> temp = new List<PrivilegedDataExtension>();
                // The output keeps the query's order, and queried ids missing from the field list
                // are dropped. For example, query ids 3 and 5 against field records 5 and 7 yield
                // only record 5.
                foreach (var obj in list)
                {
                    var item = privilegedDataExtensions.Find(x => x.Id == obj.Id);
                    if (item != null)
                    {
                        temp.Add(item);
                    }
                }



                return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(temp))));
            }
            else
                return result;

        }
        #endregion
    }
}
