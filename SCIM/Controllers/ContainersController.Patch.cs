/*
 * Handles a SCIM PATCH on a container by loading the matching folder from the backend, applying
 * each operation in request order, and writing back only folder-level changes. The request is
 * validated first, then the folder is fetched and deserialized into a SecretServerFolder. Name and
 * parent edits change that local object and set a flag, while privileged-data operations are
 * handed to ContainerPathOperations or RemoveFolderSecret as each operation is reached. Any
 * rejected operation returns at once, and nothing here reverts calls already made for earlier
 * operations. The folder is saved only when the flag is set, and the result is returned in SCIM
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Extensions;
using SCIM.Models;
using SCIM.Models.Containers;
using SCIMConnector.Models.Patch;
using SecretServer.Model;
using ScimConstants = SCIM.Helpers.ScimConstants;

namespace SCIM.Controllers
{
    public partial class ContainersController : BaseController
    {
        /// <summary>
        /// Updates folder object
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="patchRequest"></param>
        /// <returns></returns>
        [HttpPatch("{containerId}")]
        public async Task<IActionResult> Patch(string containerId, [FromBody] PatchRequest patchRequest)
        {
            HttpResponseMessage httpResponse;
            IActionResult invalidResp;

            // A non-null result from CheckPatchError rejects the whole request before any backend
            // call is made.
            if ((invalidResp = await CheckPatchError(patchRequest)) != null)
                return invalidResp;

            // The container id is appended directly to the folder path constant; string.Format is
            // given no arguments.
            string url = await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateFolder + containerId);

            httpResponse = await _httpClientHelper.GetURI(new Uri(url), await SSBaseUrl(), await PlatformBaseUrl());

            if (httpResponse.IsSuccessStatusCode)
            {
                string responseStr = await httpResponse.Content.ReadAsStringAsync();
                var FolderObj = JsonConvert.DeserializeObject<SecretServerFolder>(responseStr);

                // Stays false unless a name or parent change is made, so operations that touch
                // only privileged data never send a folder update.
                bool isReplaced = false;
                foreach (var op in patchRequest.Operations)
                {
                    // FindField maps the operation path to an attribute name. The result is
                    // lowercased so comparisons ignore case, but null or empty is kept as-is so
                    // the pathless branches below can still detect it.
                    string attribute = await FindField(op.Path);
                    attribute = string.IsNullOrEmpty(attribute) ? attribute : attribute.ToLower();
                    string opType = op.OperationType.ToLower();
                    // The id is rejected for every operation type, even one that arrives after
                    // earlier operations have already run.
                    if (attribute == "id")
                    {
                        return await Mutability("id");
                    }

                    if (opType == "add")
                    {
                        if (attribute == "name" || attribute == "displayname")
                        {
                            isReplaced = true;
                            // An add on name behaves exactly like a replace, since a folder holds
                            // a single name.
                            FolderObj.FolderName = op.Value;
                        }
                        else if (attribute == "parent")
                        {
                            // The value must resolve to a unique resource of type "containers";
                            // its Id is then converted to the numeric parent folder id.
                            var _resource = UniqueResource.GetInstance(op.Value);
                            if (_resource == null || _resource.ResourceType != "containers")
                                return await ResourceNotFound(op.Value);  // invalid parent-id in request

                            isReplaced = true;
                            FolderObj.ParentFolderId = Convert.ToInt32(_resource.Id);
                        }
                        else if (attribute == "privilegeddata")
                        {
                            try
                            {
                                // A value that does not deserialize as a list is caught and
                                // reported as an invalid value, using the inner exception message
                                // when one exists.
                                List<ContainerPrivilegedData> privilegedDatas = JsonConvert.DeserializeObject<List<ContainerPrivilegedData>>(Convert.ToString(op.Value));
                                if ((invalidResp = await ContainerPathOperations(privilegedDatas, containerId, opType, op.Path)) != null)
                                    return invalidResp;
                            }
                            catch (Exception ex)
                            {
                                return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                        else if (string.IsNullOrEmpty(attribute))
                        {
                            // With no path, the value is read as an object. Each property is cast
                            // to JProperty, only a "privilegeddata" property is acted on, and its
                            // own JSON path is passed on as the operation path.
                            foreach (var child in op.Value.Children())
                            {
                                var property = (JProperty)child;
                                if (property.Name.ToLowerInvariant() == "privilegeddata")
                                {
                                    try
                                    {
                                        List<ContainerPrivilegedData> privilegedDatas = JsonConvert.DeserializeObject<List<ContainerPrivilegedData>>(Convert.ToString(property.Value));
                                        if ((invalidResp = await ContainerPathOperations(privilegedDatas, containerId, opType, property.Path)) != null)
                                            return invalidResp;
                                    }
                                    catch (Exception ex)
                                    {
                                        return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                    }
                                }
                            }
                        }
                    }
                    else if (opType == "remove")
                    {
                        //Checking if mutability of operation attribute
                        if (attribute == "name" || attribute == "displayname")
                        {
                            // The name cannot be removed, so a remove on name or displayname is
                            // answered as a mutability error.
                            return await Mutability(attribute);
                        }
                        else if (attribute == "parent")
                        {
                            isReplaced = true;
                            // Removing the parent sets ParentFolderId to -1, and the change is
                            // sent with the folder update at the end.
                            FolderObj.ParentFolderId = -1;
                        }
                        else if (attribute == "privilegeddata")
                        {
                            // Without a value, the original path, which may already carry a
                            // filter, goes straight to RemoveFolderSecret below.
                            if (op.Value != null)
                            {
                                // A value is accepted only when the path is exactly
                                // "privilegeddata"; any other path with a value is rejected as an
                                // unsupported value attribute.
                                if (op.Path.ToLower() == "privilegeddata")
                                {
                                    try
                                    {
                                        string privilegedDataPath = "";
                                        List<ContainerPrivilegedData> privilegedDatas = JsonConvert.DeserializeObject<List<ContainerPrivilegedData>>(Convert.ToString(op.Value));
                                        // The supplied entries are turned into a filter on their
                                        // values. For example, entries with values a and b yield
                                        // privilegeddata[value ="a" or value ="b"], and an empty
                                        // list yields privilegeddata[].
                                        var selectQuery = from x in privilegedDatas
                                                          select "value =\"" + x.Value + "\"";
                                        var queryStr = selectQuery.ToArray();
                                        privilegedDataPath = string.Join(" or ", queryStr);
                                        op.Path = $"privilegeddata[{privilegedDataPath}]";
                                    }
                                    catch (Exception ex)
                                    {
                                        // A value that cannot be read as a privileged-data list is
                                        // reported as a no-target error instead of an invalid
                                        // value.
                                        return await NoTarget(attribute, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                    }
                                }
                                else
                                {
                                    return await UnSupportedValueAttribute("");
                                }
                            }
                            // The filter path is rebuilt so that a value-based remove and a
                            // filter-path remove both reach RemoveFolderSecret in the same form.
                            if ((invalidResp = (IActionResult)await RemoveFolderSecret(op.Path, containerId)) != null)
                                return invalidResp;
                        }
                    }
                    else if (opType == "replace")
                    {
                        if (attribute == "displayname" || attribute == "name")
                        {
                            isReplaced = true;
                            FolderObj.FolderName = op.Value;
                        }
                        else if (attribute == "parent")
                        {
                            // The flag is set before validation, but a failed lookup returns at
                            // once, so no update is sent.
                            isReplaced = true;
                            var _resource = UniqueResource.GetInstance(op.Value);
                            if (_resource == null || _resource.ResourceType != "containers")
                                return await ResourceNotFound(op.Value);  // invalid parent-id in request
                            FolderObj.ParentFolderId = Convert.ToInt32(_resource.Id);
                        }
                        else if (attribute == "privilegeddata")
                        {
                            try
                            {
                                List<ContainerPrivilegedData> privilegedDatas = JsonConvert.DeserializeObject<List<ContainerPrivilegedData>>(Convert.ToString(op.Value));

                                if ((invalidResp = await ContainerPathOperations(privilegedDatas, containerId, opType, op.Path)) != null)
                                    return invalidResp;
                            }
                            catch (Exception ex)
                            {
                                return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                        else if (string.IsNullOrEmpty(attribute))
                        {
                            // Same pathless handling as in the add branch, with "replace" passed
                            // to ContainerPathOperations instead.
                            foreach (var child in op.Value.Children())
                            {
                                var property = (JProperty)child;
                                if (property.Name.ToLowerInvariant() == "privilegeddata")
                                {
                                    try
                                    {
                                        List<ContainerPrivilegedData> privilegedDatas = JsonConvert.DeserializeObject<List<ContainerPrivilegedData>>(Convert.ToString(property.Value));
                                        if ((invalidResp = await ContainerPathOperations(privilegedDatas, containerId, opType, property.Path)) != null)
                                            return invalidResp;
                                    }
                                    catch (Exception ex)
                                    {
                                        return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                    }
                                }
                            }

                        }
                    }
                }
                // A write happens only after every operation has succeeded, so a later failure
                // also drops earlier name or parent edits.
                if (isReplaced)
                {
                    // The whole folder object, with every accumulated edit, is sent in one update;
                    // a failed update is passed through SSErrorResponse.
                    httpResponse = await CreateContainerPatch(FolderObj);
                    if (!httpResponse.IsSuccessStatusCode)
                        return await SSErrorResponse(httpResponse);

                    // The backend's response body, not the local object, is returned, so any
                    // values the backend sets on save are reflected.
                    var updatedFolder = JsonConvert.DeserializeObject<SecretServerFolder>(await httpResponse.Content.ReadAsStringAsync());
                    return await CreateSCIMFolder(updatedFolder);
                }
                else
                    return await CreateSCIMFolder(FolderObj);
            }
            else
                return await SSErrorResponse(httpResponse);
        }
    }
}
