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

namespace SCIM.Controllers
{
    public partial class PrivilegedDataController : BaseController
    {
        #region POST Method
        [HttpPost, AcceptVerbs("POST")]
        public async Task<IActionResult> Post([FromBody] PrivilegedDataExtension privilegedDataExtension)
        {
            SSEndpoint sSEndpoint = await _configManager.SSEndpoint(ConfigManager.RemoveHttp(await SSBaseUrl()));
            string baseURI = sSEndpoint?.BaseURI;
            string folderId = privilegedDataExtension.CustomPrivilegeddata.folderId;
            string siteId = privilegedDataExtension.CustomPrivilegeddata.siteId;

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
            var result = await CreateUpdateSecret(baseURI, folderId, privilegedDataExtension, privilegedDataId, "Put","", siteId);
            if (!(result is PrivilegedDataExtension))
                return result;
            else
                return new ObjectResult((PrivilegedDataExtension)result) { StatusCode = 201 };


        }
        #endregion

        #region CommonPost-Put
        [NonAction]
        private async Task<dynamic> CreateUpdateSecret(string baseURI, string folderId, PrivilegedDataExtension privilegedDataExtension,
            string secretId, string requestType, string requestSecretType, string siteId)
        {

            bool result = false;
            if (string.IsNullOrEmpty(folderId))
            {

                folderId = await _configManager.CSFolderId(true, ConfigManager.RemoveHttp(baseURI));
                if (Convert.ToInt32(folderId) == 0)
                {
                    privilegedDataExtension.CustomPrivilegeddata.folderId = "";
                }
                else
                {
                    privilegedDataExtension.CustomPrivilegeddata.folderId = folderId;
                }
            }


            var secretTemplates = await GetSecretTemplatePasswordtypeId(privilegedDataExtension, baseURI, secretId, requestType, 59);
            if (secretTemplates == null)
                return await InvalidValue();
            if (secretTemplates.Response != null)
                return await SSErrorResponse(secretTemplates.Response);
            if (privilegedDataExtension.CustomPrivilegeddata.enableInheritSecretPolicy)
            {
                result = false;
            }
            else
            {
                result = privilegedDataExtension.CustomPrivilegeddata.enableInheritSecretPolicy;
            }
            var ssSecretRequest = secretTemplates.SSSecretRequest;
            var secretTypes = secretTemplates.SSSecretType;
            JToken jsonUploadSecret = await ssSecretRequest.SetSecret(privilegedDataExtension.CustomPrivilegeddata, secretTypes, privilegedDataExtension.CustomPrivilegeddata.inheritFolderPermissions, result);
            var jsonUploadSecretWithNull = ssSecretRequest.DoNotValidatePostNull(jsonUploadSecret);
            var _httpClientHelper = new HTTPClientHelper();
            Uri uri;
            if (requestType.Equals("Post"))
                uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret);
            else
                uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UploadPrivilegedDataUsingSoap + secretId);

            var response = await _httpClientHelper.Put_PostURI(uri, await SSBaseUrl(), await PlatformBaseUrl(),
                ConfigManager.ApplicationJson(), jsonUploadSecretWithNull.ToString(), requestType);
            if (response.StatusCode == System.Net.HttpStatusCode.Created || response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                response.Headers.TryGetValues("X-Text-Warning", out IEnumerable<string> vs);
                privilegedDataExtension.CustomPrivilegeddata.exceptionMessage = string.Empty;
                if (vs != null && vs.Count() > 0)
                {
                    privilegedDataExtension.CustomPrivilegeddata.exceptionMessage = vs.FirstOrDefault();
                }

                var jsonResponse = JsonExtensions.FromJson<dynamic>(await response.Content.ReadAsStringAsync());
                privilegedDataExtension.CustomPrivilegeddata.id = jsonResponse["id"].ToString();

                return privilegedDataExtension;
            }
            else
            {
                SSErrorType error = null;
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    error = await ConfigManager.SSError(response);
                    if (error.Type.Equals("API_FIELD_Exception"))
                    {
                        SSEndpoint sSEndpoint = await _configManager.SSEndpoint(ConfigManager.RemoveHttp(baseURI));
                        return await InvalidValue(sSEndpoint.Scim2_Required_Fields_Blank_Text);
                    }
                    else if (error.Type.Equals("API_LENGTH_Exception"))
                        return await InvalidValue();
                }
                return await SSErrorResponse(response);
            }
        }
        #endregion

        #region Patch
        [HttpPatch, Route("{privilgedDataId}")]
        public async Task<HttpResponseMessage> Patch(string privilgedDataId, [FromBody] Patch privilegedData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
            return await Task.FromResult(response);
        }
        #endregion

        #region Delete
        [HttpDelete, Route("{privilegedDataId}")]
        public async Task<IActionResult> Delete(string privilegedDataId)
        {
            // deleting secret
            Uri uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + privilegedDataId);
            var response = await _httpClientHelper.DeleteURI(uri, await SSBaseUrl(), await PlatformBaseUrl());
            if (response.IsSuccessStatusCode)
            {
                return new NoContentResult();
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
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
        [HttpGet("GetFields/{privilegedDataId:regex(^urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:\\d+$)}/{slugname?}")]
        public async Task<IActionResult> GetFields([FromRoute] string privilegedDataId, [FromRoute] string slugname)
        {
            if (!ModelState.IsValid)
                return await InvalidValue(String.Join(", ", ModelState.Where(ms => ms.Value.Errors.Count > 0).SelectMany(ms => ms.Value.Errors.Select(error => error.ErrorMessage))));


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

            IActionResult result = await Query(options);
            if (result is OkObjectResult)
            {
                var list = JsonConvert.DeserializeObject<List<PrivilegedData>>(((result as OkObjectResult).Value as ScimListResponse).Resources.ToString());

                var accountResult = await GetUnencryptedFields("0", slugname);
                if (accountResult is IActionResult)
                    return accountResult;
                List<PrivilegedDataExtension> privilegedDataExtension = accountResult;
                List<PrivilegedDataExtension> temp = new List<PrivilegedDataExtension>();
                foreach (var obj in list)
                {
                    var item = privilegedDataExtension.Find(x => x.Id == obj.Id);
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
