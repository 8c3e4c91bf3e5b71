/*
 * Creates or replaces a secret on the remote secret service from a SCIM privileged-data resource,
 * and returns that resource filled from the service's reply, or an error response. The folder id
 * and template id are checked first, plus the secret id for a Put, and a missing site id defaults
 * to -1. The template's field definitions are fetched and matched by name against the supplied
 * items to build the field list. A Post sends a new model to the create endpoint. Any other
 * request type first reads the stored secret, overwrites its folder, fields, id and name, and
 * sends it back with a PUT.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SecretServer.Model;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models.PrivilegedData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static SecretServer.Model.SecretServerStubResponse;

#nullable disable
namespace SCIM.Controllers
{
    /// <summary>
    /// PrivilegedDataController
    /// </summary>
    public partial class PrivilegedDataController : BaseController
    {
        #region Public Methods

        /// <summary>
        /// Method is used to create or update a secret in SS
        /// </summary>
        /// <returns>PrivilegedData or an error response</returns>
        [NonAction]
        public async Task<dynamic> CreateOrPatchOrPut(string requestType, string? folderId, string? secretId, string? siteId, PrivilegedDataExtension privilegedDataExtension)
        {
            // The secret id is demanded only for Put. Because of the else-if, a Put missing both
            // ids reports only secretId, and the folderId check runs only when the first check did
            // not return.
            if (string.IsNullOrEmpty(secretId) && requestType == @"Put")
            {
                return await AttributeRequired("secretId");
            }
            else if (string.IsNullOrEmpty(folderId))
            {
                return await AttributeRequired("folderId");
            }

            if (string.IsNullOrEmpty(privilegedDataExtension.CustomPrivilegeddata.templateId))
            {
                return await AttributeRequired("templateId");
            }
            // A null or empty site id becomes "-1", so it parses to the integer -1.
            if (string.IsNullOrEmpty(siteId))
                siteId = @"-1";

            var _siteId = int.Parse(siteId);
            var baseURI = await SSBaseUrl();
            var _folderId = int.Parse(folderId);
            var _secretId = int.Parse(secretId);
            var _templateId = privilegedDataExtension.CustomPrivilegeddata.templateId;
            var secretTemplateId = int.Parse(_templateId);

            // The template id is appended to the fields URL as the caller's string. A non-success
            // reply is returned through SSErrorResponse before any field is built.
            var templateResponse = await _httpClientHelper.GetURI(new Uri(baseURI + ScimConstants.SS_URL.SS_SecretFieldsByIDUrl + _templateId), baseURI, await PlatformBaseUrl());
            if (!templateResponse.IsSuccessStatusCode)
            {
                return await SSErrorResponse(templateResponse);
            }
            var fields = new List<SecretServerSecretField>();
            var template = JsonConvert.DeserializeObject<SecretServerTemplateSummaryRequestResponse>(
                        await templateResponse.Content.ReadAsStringAsync());

            // The field list follows the template's order. Supplied items whose names match no
            // template field are dropped, and if two items share a name, FirstOrDefault takes the
            // first.
            foreach (var item in template.Fields)
            {
                var nested = privilegedDataExtension.CustomPrivilegeddata.Items.FirstOrDefault(e => e.Name == item.Name);
                var secretField = new SecretServerSecretField();
                if (nested != null)
                {
                    if (nested.itemValue is null && item.IsRequired == true)
                    {
                        return await AttributeRequired(item.Name);
                    }
                    secretField.FieldId = item.SecretTemplateFieldId;
                    // Strings pass through unchanged, while other values become JSON text; for
                    // example, the number 5 becomes "5" and an object becomes its JSON form.
                    secretField.ItemValue = nested.itemValue is string ? Convert.ToString(nested.itemValue) : JsonConvert.SerializeObject(nested.itemValue);
                    secretField.FieldName = item.Name;
                    fields.Add(secretField);
                }
                else
                {
                    // An optional template field with no supplied item is still sent, with a null
                    // value.
                    if (item.IsRequired == true)
                    {
                        return await AttributeRequired(item.Name);
                    }
                    secretField.FieldId = item.SecretTemplateFieldId;
                    secretField.ItemValue = null;
                    secretField.FieldName = item.Name;
                    fields.Add(secretField);
                }
            }
            // For a Post this model is sent as built, with Id taken from the parsed secret id.
            var secretModel = new SecretServerSecretModel() 
            {
                FolderId = _folderId,
                FieldList = fields,
                Id = _secretId,
                Name = privilegedDataExtension.Name,
                SecretTemplateId = secretTemplateId,
                SiteId = _siteId,
                SecretPolicyId = -1,
                Active = true,
                PasswordTypeWebScriptId= -1,
                EnableInheritPermissions= true                
            };
            string json = JsonConvert.SerializeObject(secretModel);
            dynamic SecretResponse;
            if (requestType == @"Post")
            {
                SecretResponse = await _httpClientHelper.PostJSONURI(new Uri(baseURI + ScimConstants.SS_URL.SS_CreateSecret), json, baseURI, await PlatformBaseUrl());
            }
            else
            {
                // The stored secret is read first so that properties this method does not set keep
                // their stored values in the PUT body.
                var UpdateSecretResponse = await _httpClientHelper.GetURI(new Uri(baseURI + string.Format(ScimConstants.SS_URL.SS_SecretByIDUrl+ @secretId)), baseURI, await PlatformBaseUrl());
                if (UpdateSecretResponse.IsSuccessStatusCode)
                {
                    SecretServerSecretModel res = JsonConvert.DeserializeObject
                        <SecretServerSecretModel>(
                        UpdateSecretResponse.Content.ReadAsStringAsync().Result);
                    res.FolderId = _folderId;
                    res.FieldList = fields;
                    res.Id = _secretId;
                    res.Name = privilegedDataExtension.Name;
                    json = JsonConvert.SerializeObject(res);
                    // The PUT targets the create-secret URL with the secret id appended.
                    SecretResponse = await _httpClientHelper.PutJSONURI(new Uri(baseURI + ScimConstants.SS_URL.SS_CreateSecret + secretId), json, baseURI, await PlatformBaseUrl());
                }
                else
                {
                    return await SSErrorResponse(UpdateSecretResponse);
                }
            }

            if (SecretResponse.IsSuccessStatusCode)
            {
                SecretServerSecretModel secret = JsonConvert.DeserializeObject<SecretServerSecretModel>(
                    await SecretResponse.Content.ReadAsStringAsync());
                // The id is the schema URN, a colon and the service's secret id; secret 42 gives
                // "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:42". Location is
                // SCIMBaseUrl plus "v2/PrivilegedData/" plus that id.
                privilegedDataExtension.Id = $"{"urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData"}:{secret.Id}";
                privilegedDataExtension.Name = secret.Name;
                privilegedDataExtension.Type = secret.SecretTemplateName;
                privilegedDataExtension.Meta.Created = Convert.ToDateTime(secret.LastHeartBeatCheck);
                privilegedDataExtension.Meta.LastModified = Convert.ToDateTime(secret.LastPasswordChangeAttempt);
                privilegedDataExtension.Meta.Location = new Uri(SCIMBaseUrl + "v2/PrivilegedData/" + privilegedDataExtension.Id);
                privilegedDataExtension.Meta.Version = "1";
                return privilegedDataExtension;
            }
            else
            {
                // A failed create or update reply is turned into the error response in the same
                // way as the earlier failures.
                return await SSErrorResponse(SecretResponse);
            }
        }


        #endregion
    }
}
