/*
 * Creates a secret on a remote secret server from a privileged-data request. It checks folder
 * permissions, reads the field list of the chosen secret template, fills each template field from
 * the request items and posts the new secret. It then uploads attachments and, if a body is
 * present, forwards a multipart payload to a proxy endpoint. Every server call reuses one bearer
 * token and one HTTPClientHelper, and each passes the text of the same temporary file. Once the
 * secret exists, a failure in the attachment step or an exception deletes it again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCIM.Entities;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models.PrivilegedData;
using SecretServer.Model;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace SCIM.Controllers
{
    [Route("v2/PrivilegedData")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    public partial class PrivilegedDataController : BaseController
    {
        /// <summary>
        /// The object? return carries either an action result or a bare HttpStatusCode from the
        /// create call or from a caught HttpRequestException, which may be null.
        /// </summary>
        public override async Task<object?> Create(string siteId, string requestType, string folderId, PrivilegedDataExtension privilegedDataExtension, string? baseURI)
        {
            // Stays empty until the create call succeeds; the catch blocks test it to decide
            // whether a delete is needed.
            string secretId = "";
            try
            {
                // A non-null result is a finished rejection response, returned before any request
                // reaches the secret server.
                var result = await PrivilegedAccessManagementHelper.CheckUserHasFolderPermissions(folderId, privilegedDataExtension.DelineaTokenObject.delineaAccessToken, logger);
                if (result != null)
                {
                    return result;
                }
                List<SecretServerSecretField> fields = new List<SecretServerSecretField>();
                string url = string.Format(Constants.Constants.UrlConstants.SecretTemplateFieldsGet, privilegedDataExtension.DelineaTokenObject.ssServerUrl, privilegedDataExtension.customSecretTemplateId);
                string authToken = Constants.Constants.DelegatedAuthType.Bearer + privilegedDataExtension.DelineaTokenObject.delineaAccessToken;

                HTTPClientHelper httpClientHelper = new HTTPClientHelper(logger);

                Uri requestUri = new Uri(url);
                string method = HttpMethod.Get.ToString();
                var response = await httpClientHelper.GetResponseAsync(requestUri, method, await System.IO.File.ReadAllTextAsync(Constants.Constants.FilePathConstants.TempFileName), authToken, null, null, null, HTTPConstants.ContentType.Json, null);
                // A non-success status throws HttpRequestException, which reaches the first catch
                // while secretId is still empty, so nothing is deleted.
                response.EnsureSuccessStatusCode();
                var ssSecretTemplate = await response.Content.ReadFromJsonAsync<SecretServerTemplateResponse>();
                if (ssSecretTemplate == null)
                {
                    // A null template body ends the request with 200 and no secret created.
                    return Ok();
                }

                foreach (var item in ssSecretTemplate.fields)
                {
                    string? value = null;

                    // Request items are matched to template fields by name, ignoring case; with
                    // duplicate names only the first item counts, and items naming no template
                    // field are dropped.
                    var itemGetter = privilegedDataExtension.items.Where(x => x.fieldName.ToUpper() == item.Name.ToUpper()).FirstOrDefault();
                    if (itemGetter != null)
                    {
                        value = itemGetter.itemValue;
                    }
                    string fieldValue = string.Empty;
                    // A missing value becomes a single space, while an explicit empty string is
                    // passed through unchanged.
                    if (value != null)
                    {
                        fieldValue = value;
                    }
                    else if (item.IsPassword)
                    {
                        //required for validation to ignore null checks
                        fieldValue = " ";
                    }
                    else
                    {
                        //required for validation to ignore null checks
                        fieldValue = " ";
                    }
                    fields.Add(new SecretServerSecretField()
                    {
                        FieldName = item.Name,
                        FieldValue = fieldValue,
                    });
                }
                string urlSecretCreate = string.Format(Constants.Constants.UrlConstants.SecretCreate, privilegedDataExtension.DelineaTokenObject.ssServerUrl);
                Uri requestUriSecretCreate = new Uri(urlSecretCreate);
                string methodCreateRequest = HttpMethod.Post.ToString();
                // The name goes through JsonConvert so quotes in it are escaped, whereas folderId
                // is inserted inside quotes as it stands; template id and site id come from the
                // template response, not from the siteId parameter.
                string body =
            "{" +
             "\"name\":" + JsonConvert.SerializeObject(privilegedDataExtension.secretName) + "," +
            "\"folderId\":\"" + folderId + "\"," +
             "\"secretTemplateId\":" + (int)ssSecretTemplate.id + "," +
              "\"siteId\":" + (int)ssSecretTemplate.siteId + "," +
             "\"items\":" + JsonConvert.SerializeObject(fields.ToArray()) +
            "}";

                var createResponse = await httpClientHelper.GetResponseAsync(requestUriSecretCreate, methodCreateRequest, await System.IO.File.ReadAllTextAsync(Constants.Constants.FilePathConstants.TempFileName), authToken, null, null, null, HTTPConstants.ContentType.Json, body);
                // A non-success create returns the server's status without throwing, and with no
                // secret made there is nothing to delete.
                if (createResponse.IsSuccessStatusCode)
                {
                    SecretServerSecretModel? secretServerSecretModel = await createResponse.Content.ReadFromJsonAsync<SecretServerSecretModel>();
                    if (secretServerSecretModel == null)
                    {
                        return BadRequest("Unable to create secret");
                    }
                    secretId = secretServerSecretModel.id;

                    // Attachments are sent with the request item count alongside the base64 data.
                    var responseUpload = await SecretServerPAMHelper.PostSecretAttachments(secretServerSecretModel.id, privilegedDataExtension.DelineaTokenObject.ssServerUrl,
                        privilegedDataExtension.DelineaTokenObject.delineaAccessToken, privilegedDataExtension.Base64String, privilegedDataExtension.items.Count, logger);
                    // A non-null upload result means the attachment step failed, so the new secret
                    // is deleted before that result is returned.
                    if (responseUpload != null)
                    {
                        await DeletSecretHTTPRequestAsync("", privilegedDataExtension.DelineaTokenObject.ssServerUrl, privilegedDataExtension.DelineaTokenObject.delineaAccessToken, secretId);
                        return responseUpload;
                    }

                    if (privilegedDataExtension.HTTPBody != null)
                    {
                        MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();
                        // Each HTTPBody entry becomes one JSON part named by its key.
                        foreach (var pair in privilegedDataExtension.HTTPBody)
                        {
                            ArrayContent arrayContent = new ArrayContent(pair.Value);
                            arrayContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            multipartFormDataContent.Add(arrayContent, pair.Key);
                        }


                        // This tests the template-fields response, which EnsureSuccessStatusCode
                        // has already required to be successful.
                        if (response.IsSuccessStatusCode)
                        {
                            requestUri = new Uri(privilegedDataExtension.url);
                            Uri proxyRequestUri = new Uri("http://localhost:5151/api/aero/makerequest");
                            string proxyAuthToken = Constants.Constants.DelegatedAuthType.Bearer + privilegedDataExtension.otherToken;

                            // Puts AdminEmail and a colon in front of target, changing the request
                            // object itself.
                            privilegedDataExtension.target = privilegedDataExtension.AdminEmail + ":" + privilegedDataExtension.target;
                            // The proxy reply is discarded, so its status does not affect the
                            // result; an exception thrown here still reaches a catch and deletes
                            // the secret.
                            _ = await httpClientHelper.PostMultipartAsync(proxyRequestUri, methodCreateRequest, await System.IO.File.ReadAllTextAsync(Constants.Constants.FilePathConstants.TempFileName), proxyAuthToken, privilegedDataExtension.target, null, multipartFormDataContent);
                        }
                    }
                    // The create call's status code is returned rather than the created secret.
                    return createResponse.StatusCode;
                }
                else
                {
                    return createResponse.StatusCode;
                }
            }
            catch (HttpRequestException ex)
            {
                // An HttpRequestException raised after creation, for example from the proxy post,
                // deletes the secret before returning the exception's status.
                if (!string.IsNullOrEmpty(secretId))
                {
                    await DeletSecretHTTPRequestAsync("", privilegedDataExtension.DelineaTokenObject.ssServerUrl, privilegedDataExtension.DelineaTokenObject.delineaAccessToken, secretId);
                }
                //HttpRequestException carries the status code of the failed request
                return ex.StatusCode;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(secretId))
                {
                    await DeletSecretHTTPRequestAsync("", privilegedDataExtension.DelineaTokenObject.ssServerUrl, privilegedDataExtension.DelineaTokenObject.delineaAccessToken, secretId);
                }
                // Other exceptions return 500 with the exception's Data dictionary as the body,
                // after the same delete.
                return new ObjectResult(ex.Data) { StatusCode = (int)HttpStatusCode.InternalServerError };
            }
            if (!string.IsNullOrEmpty(secretId))
            {
                await DeletSecretHTTPRequestAsync("", privilegedDataExtension.DelineaTokenObject.ssServerUrl, privilegedDataExtension.DelineaTokenObject.delineaAccessToken, secretId);
            }
            return new ObjectResult("") { StatusCode = (int)HttpStatusCode.InternalServerError };
        }
    }
}
