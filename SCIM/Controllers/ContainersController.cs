/*
 * Serves the SCIM v2 Containers endpoint by mapping each container onto a backend folder reached
 * through SSBaseUrl, and the container's privileged data onto secrets whose FolderId points at
 * that folder. POST and PUT run CreateUpdateContainerInSS to validate the request, check that the
 * name is unique, resolve references and save the folder. ContainerResult then moves secrets in
 * through ContainerPathOperations and builds the reply with CreateSCIMFolder. Helpers hand errors
 * back as IActionResult values that callers return as they are; null or a list means success.
 * Backend calls go through the injected _httpClientHelper with the backend and platform base URLs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCIM.ErrorHandling;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Containers;
using SCIM.Querying;
using SecretServer.Model;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Linq.Dynamic.Core;

namespace SCIM.Controllers
{
    [Route("v2/Containers")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    public partial class ContainersController : BaseController
    {
        /// <summary>
        /// Shared helper for the outbound HTTP calls in this controller; the same instance is also
        /// handed to the base constructor.
        /// </summary>
        private readonly HTTPClientHelper _httpClientHelper;
        /// <summary>
        /// The base constructor receives all three dependencies, and this class keeps its own
        /// reference to the HTTP helper for the calls below.
        /// </summary>
        public ContainersController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
        }

        #region Post and Put
        /// <summary>
        /// Creates a container (folder), under its parent, with its privileged data.
        /// </summary>
        /// <param name="container">The container.</param>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] Container container)
        {
            // Passes a null id so CreateUpdateContainerInSS creates a new folder. ContainerResult
            // turns its success into a 201 reply carrying the saved container, and passes any
            // error result through unchanged.
            return await ContainerResult(await CreateUpdateContainerInSS(null, container, "Post"), container, HttpStatusCode.Created);
        }

        /// <summary>
        /// Replaces a container (folder) resource by its identifier.
        /// </summary>
        /// <param name="containerId">The container identifier.</param>
        /// <param name="container">The container.</param>
        [Route("{containerId}")]
        [HttpPut]
        public async Task<IActionResult> Put(string containerId, [FromBody] Container container)
        {
            // Follows the same pipeline as Post, but with the route id, so the backend folder is
            // updated in place. On success ContainerResult also runs the replace step for the
            // folder's secrets and answers 200.
            return await ContainerResult(await CreateUpdateContainerInSS(containerId, container, "Put"), container, HttpStatusCode.OK);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Deletes an container resource by its identifier.
        /// </summary>
        /// <param name="containerId">The container identifier.</param>
        [Route("{containerId}")]
        [HttpDelete]
        public async Task<IActionResult> Delete(string containerId)
        {
            HTTPClientHelper httpClientHelper = _httpClientHelper;
            // The folder id from the route is appended to the folder endpoint as it stands; no
            // lookup or type check happens before the DELETE is sent.
            Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolder + containerId);
            string ssBaseUrl = await SSBaseUrl();
            string platformUrl = await PlatformBaseUrl();
            HttpResponseMessage response = await httpClientHelper.DeleteURI(requestUri, ssBaseUrl, platformUrl);
            if (response.IsSuccessStatusCode)
            {
                // A successful DELETE yields 204 with no body.
                return new NoContentResult();
            }
            // Any non-success status from the backend is translated by SSErrorResponse into the
            // error reply.
            return await SSErrorResponse(response);
        }
        #endregion

        #region Methods
        /// <summary>
        /// CreateUpdateContainerInSS is a common API for POST and PUT request on containers to SecretServer.
        /// </summary>       
        /// <param name="containerId"></param>
        /// <param name="container"></param>
        /// <param name="requestType"></param>
        [NonAction]
        private async Task<IActionResult> CreateUpdateContainerInSS(string containerId, Container container, string requestType)
        {
            // Set by either the PUT or the POST call at the end; its success is what
            // ContainerResult later unwraps.
            HttpResponseMessage response = null;

            #region container Validation

            if (container == null)
            {
                return await InvalidSchema();
            }

            // Only PUT needs an id; POST arrives with null and skips this check.
            if (string.IsNullOrEmpty(containerId) && requestType == "Put")
            {
                return await AttributeRequired("containerId");
            }

            if (string.IsNullOrEmpty(container.Name))
            {
                return await AttributeRequired("Name");
            }
            #endregion

            HTTPClientHelper httpGetContainerHelper = _httpClientHelper;
            // Fetches the backend folders filtered by the requested name so the uniqueness checks
            // below can compare parents. A failed lookup ends the request with the backend's
            // error.
            Uri requestGetUri = new(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_FoldersFilterUrl, container.Name));
            string ssGetBaseUrl = await SSBaseUrl();
            string platformGetUrl = await PlatformBaseUrl();
            HttpResponseMessage getResponse = await httpGetContainerHelper.GetURI(requestGetUri, ssGetBaseUrl, platformGetUrl);
            if(getResponse.IsSuccessStatusCode)
            {
                var responseString = getResponse.Content.ReadAsStringAsync().Result;
                SecretServerFolderList records = JsonConvert.DeserializeObject<SecretServerFolderList>(responseString);
                // Takes only the first record whose name matches exactly; the filtered list may
                // hold other records with the same name under other parents.
                var ssContainer = records.records.Where(x => x.FolderName == container.Name).FirstOrDefault();
                // Parents are compared as strings. The requested parent reference is resolved
                // through UniqueResource.GetInstance to its Id, and "-1" stands for the root when
                // no instance comes back. Example: a POST named "Ops" with no parent conflicts
                // with an existing "Ops" whose ParentFolderId is -1, since "-1" equals "-1".
                if (ssContainer is not null && requestType == "Post" && Convert.ToString(ssContainer.ParentFolderId) == (SCIM.Models.UniqueResource.GetInstance(container.Parent.Value)?.Id ?? "-1"))
                {
                    await LogManager.Add(ScimErrorDetail.AttributeUnique("Name"), HttpStatusCode.BadRequest);
                    return await Task.FromResult(new ConflictObjectResult(new ScimError(HttpStatusCode.Conflict, ScimErrorType.Uniqueness.Type, ScimErrorDetail.AttributeUnique("Name"))));
                }else if (records.records.Where(x => requestType == "Put" ? x.FolderName == container.Name && x.Id != Convert.ToInt32(containerId) && Convert.ToString(x.ParentFolderId) == (SCIM.Models.UniqueResource.GetInstance(container.Parent.Value)?.Id ?? "-1") : x.FolderName == container.Name && Convert.ToString(x.ParentFolderId) == (SCIM.Models.UniqueResource.GetInstance(container.Parent.Value)?.Id ?? "-1")).Count() > 0)
                {
                    await LogManager.Add(ScimErrorDetail.AttributeUnique("Name"), HttpStatusCode.BadRequest);
                    return await Task.FromResult(new ConflictObjectResult(new ScimError(HttpStatusCode.Conflict, ScimErrorType.Uniqueness.Type, ScimErrorDetail.AttributeUnique("Name"))));
                }
                
            }
            else
            {
                return await SSErrorResponse(getResponse);
            }

            #region container/member Users Validation
            // An empty parent means the root, stored as "-1" so the folder body below sends that
            // value as parentFolderId.
            if (string.IsNullOrEmpty(container.Parent.Value))
            {
                container.Parent.Value = "-1";
            }

            else
            {
                SCIM.Models.UniqueResource uniqueResourcecontainerParent = SCIM.Models.UniqueResource.GetInstance(container.Parent.Value);
                if (uniqueResourcecontainerParent == null || uniqueResourcecontainerParent?.ResourceType != "containers")
                {
                    return await ResourceNotFound(container.Parent.Value, "The resource type does not match.");
                }
                // Replaces the SCIM reference with the bare backend id. The container object is
                // changed in place, so the request body built below carries the resolved id.
                container.Parent.Value = uniqueResourcecontainerParent.Id;
            }
            // Owner is optional. When given, it must resolve to a users resource, and that user
            // must exist and be enabled, or the request stops. The owner is only checked here and
            // is not put into the folder body.
            if (!string.IsNullOrEmpty(container.Owner.Value))
            {
                SCIM.Models.UniqueResource uniqueResourcecontainerOwner = SCIM.Models.UniqueResource.GetInstance(container.Owner.Value);
                if (uniqueResourcecontainerOwner == null || uniqueResourcecontainerOwner?.ResourceType != "users")
                {
                    return await ResourceNotFound(container.Owner.Value, "The resource type does not match.");
                }

                HTTPClientHelper httpClientHelper = _httpClientHelper;
                Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + uniqueResourcecontainerOwner.Id);
                string ssBaseUrl = await SSBaseUrl();
                string platformUrl = await PlatformBaseUrl();
                HttpResponseMessage ownerResponse = await httpClientHelper.GetURI(requestUri, ssBaseUrl, platformUrl);
                if (ownerResponse.IsSuccessStatusCode)
                {
                    SecretServerUserRecord userRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(await ownerResponse.Content.ReadAsStringAsync());

                    // Enabled is compared as text, so only "false" in any letter case rejects the
                    // user; null or any other value passes.
                    if (userRecord.Enabled?.ToLower() == "false")
                    {
                        return await ResourceNotFound(container.Owner.Value, "User is disabled.");
                    }
                }
                else if (!ownerResponse.IsSuccessStatusCode)
                {
                    return await SSErrorResponse(ownerResponse);
                }
            }
            // Each distinct privileged data reference is checked before anything is saved, so a
            // bad secret reference fails the request without creating or changing the folder.
            if (container.PrivilegedData.Count() != 0)
            {
                // GroupBy followed by First drops repeated values while keeping first-seen order;
                // for example, ["a", "b", "a"] yields ["a", "b"]. Empty values are skipped inside
                // the loop.
                foreach (var privilegedData in container.PrivilegedData.Select(a => a.Value).GroupBy(a => a)
                .Select(p => p.First()).ToList().Select(a => a)
           .ToList())
                {
                    if (!string.IsNullOrEmpty(privilegedData))
                    {
                        SCIM.Models.UniqueResource uniqueResourcePrivilegedData = SCIM.Models.UniqueResource.GetInstance(privilegedData);
                        if (uniqueResourcePrivilegedData == null || uniqueResourcePrivilegedData?.ResourceType != "privilegeddata")
                        {
                            return await ResourceNotFound(privilegedData, "The resource type does not match.");
                        }

                        HTTPClientHelper httpClientHelper = _httpClientHelper;
                        Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + uniqueResourcePrivilegedData.Id);
                        string ssBaseUrl = await SSBaseUrl();
                        string platformUrl = await PlatformBaseUrl();
                        HttpResponseMessage secretResponse = await httpClientHelper.GetURI(requestUri, ssBaseUrl, platformUrl);
                        if (secretResponse.IsSuccessStatusCode)
                        {
                            SecretServerSecretModel secretServerSecret = JsonConvert.DeserializeObject<SecretServerSecretModel>(await secretResponse.Content.ReadAsStringAsync());
                            // A secret read back with an Id counts as usable and the loop moves
                            // on; otherwise the reference is reported as not found.
                            if (!string.IsNullOrEmpty(Convert.ToString(secretServerSecret.Id)))
                            {
                                continue;
                            }
                            return await ResourceNotFound(privilegedData, "Secret is disabled.");

                        }
                        else if (!secretResponse.IsSuccessStatusCode)
                        {
                            return await SSErrorResponse(secretResponse);
                        }
                    }
                }
            }
            #endregion
            // Form fields for the backend folder call. The parent field holds the id resolved
            // above, or "-1" for the root, while folderTypeId and inheritPermissions are fixed
            // values sent on every create and update.
            var body = new Dictionary<string, string>();
            body.Add("folderName", container.Name ?? container.DisplayName);
            body.Add("parentFolderId", container.Parent?.Value);
            body.Add("folderTypeId", "1");
            body.Add("inheritPermissions", "false");

            if (requestType == "Put")
            {
                // PUT also sends the id in the body and targets the folder URL with that id
                // appended.
                body.Add("id", containerId);
                HTTPClientHelper httpClientHelper = _httpClientHelper;
                Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolder + containerId);
                string ssBaseUrl = await SSBaseUrl();
                string platformUrl = await PlatformBaseUrl();
                response = await httpClientHelper.PutURI(requestUri, body, ssBaseUrl, platformUrl);
            }
            else
            {
                HTTPClientHelper httpClientHelper = _httpClientHelper;
                // POST targets the bare folder endpoint, and the backend assigns the new id.
                Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolder);
                string ssBaseUrl = await SSBaseUrl();
                string platformUrl = await PlatformBaseUrl();
                response = await httpClientHelper.PostURI(requestUri, body, ssBaseUrl, platformUrl);
            }
            if (!response.IsSuccessStatusCode)
            {
                return await SSErrorResponse(response);
            }
            // The raw backend response is wrapped in OkObjectResult. ContainerResult recognizes
            // success by exactly that shape and reads the saved folder from it, so any other
            // success type would bypass the reply building.
            return Ok(response);

        }

        /// <summary>
        /// ContainerResult answers POST and PUT: the folder CreateUpdateContainerInSS saved, with the container's secrets, as a SCIM container.
        /// </summary>
        /// <param name="result">The result of CreateUpdateContainerInSS.</param>
        /// <param name="container"></param>
        /// <param name="statusCode"></param>
        [NonAction]
        private async Task<IActionResult> ContainerResult(IActionResult result, Container container, HttpStatusCode statusCode)
        {
            // Anything other than an OkObjectResult holding an HttpResponseMessage is an error
            // from validation or the backend, and goes back to the client unchanged.
            if (result is not OkObjectResult { Value: HttpResponseMessage response })
                return result;
            // The saved folder, including its backend id, comes from the create or update response
            // body.
            SecretServerFolder folder = JsonConvert.DeserializeObject<SecretServerFolder>(await response.Content.ReadAsStringAsync());
            IActionResult invalidResp;
            // A POST with no privileged data skips secret handling. A PUT always runs it with
            // "replace" on the path "privilegedData", so RemoveFolderSecret runs before the listed
            // secrets are added. A non-null result is an error and ends the reply.
            if ((container.PrivilegedData.Any() || statusCode != HttpStatusCode.Created) && (invalidResp = await ContainerPathOperations(container.PrivilegedData.ToList(), Convert.ToString(folder.Id), statusCode == HttpStatusCode.Created ? "add" : "replace", "privilegedData")) != null)
                return invalidResp;
            result = await CreateSCIMFolder(folder);
            // CreateSCIMFolder answers with a plain OkObjectResult. Its value is rewrapped so the
            // caller's status code reaches the client, 201 for POST or 200 for PUT, while error
            // results pass through.
            return result is OkObjectResult created ? new ObjectResult(created.Value) { StatusCode = (int)statusCode } : result;
        }

        /// <summary>
        /// ContainerPathOperations called in PATCH (and POST, PUT) to add the secrets to a folder; replace first removes the secrets the path selects.
        /// </summary>
        /// <param name="secretList"></param>
        /// <param name="containerId"></param>
        /// <param name="opType">add or replace</param>
        /// <param name="path"></param>
        /// <returns>The error result, or null on success.</returns>
        [NonAction]
        private async Task<IActionResult> ContainerPathOperations(List<ContainerPrivilegedData> secretList, string containerId, string opType, string path)
        {
            // Stays null unless the removal step reports an error.
            object result = null;
            if (opType == "replace")
                result = await RemoveFolderSecret(path, containerId);
            // Adding runs only when removal was not needed or returned null; a removal error is
            // returned without adding anything. AddFolderSecret's result, null on success, is cast
            // back so callers can test for null.
            return (IActionResult)(result ?? await AddFolderSecret(secretList, containerId));
        }

        /// <summary>
        /// AddFolderSecret called in PATCH operation to add the secrets to a folder.
        /// </summary>
        /// <param name="secretList"></param>
        /// <param name="containerId"></param>
        /// <returns>The error result, or null on success.</returns>
        [NonAction]
        private async Task<object> AddFolderSecret(List<ContainerPrivilegedData> secretList, string containerId)
        {
            HTTPClientHelper httpGetClientHelper = _httpClientHelper;
            // Reads the target folder first, which confirms it exists and supplies the id written
            // into each secret.
            Uri requestGetUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolder + containerId);
            string ssGetBaseUrl = await SSBaseUrl();
            string platformGetUrl = await PlatformBaseUrl();
            HttpResponseMessage folderResponse = await httpGetClientHelper.GetURI(requestGetUri, ssGetBaseUrl, platformGetUrl);
            if (!folderResponse.IsSuccessStatusCode)
            {
                return await SSErrorResponse(folderResponse);
            }
            SecretServerFolder secretServerContainer = JsonConvert.DeserializeObject<SecretServerFolder>(await folderResponse.Content.ReadAsStringAsync());

            // Secrets are moved one at a time in list order. The first bad reference or failed
            // call returns at once, and secrets already moved stay in the folder.
            foreach (var secret in secretList)
            {
                SCIM.Models.UniqueResource uniqueResourceSecret = SCIM.Models.UniqueResource.GetInstance(secret.Value);
                if (uniqueResourceSecret == null || uniqueResourceSecret?.ResourceType != "privilegeddata")
                {
                    return await ResourceNotFound(secret.Value, "The resource type does not match.");
                }
                HTTPClientHelper httpClientHelper = _httpClientHelper;
                Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + uniqueResourceSecret.Id);
                string ssBaseUrl = await SSBaseUrl();
                string platformUrl = await PlatformBaseUrl();
                HttpResponseMessage secretResponse = await httpClientHelper.GetURI(requestUri, ssBaseUrl, platformUrl);
                if (secretResponse.IsSuccessStatusCode)
                {
                    // A secret belongs to a folder through its FolderId. Moving it means reading
                    // the full record, changing only FolderId and writing the whole record back
                    // with PUT.
                    var requestbody = JsonConvert.DeserializeObject<SecretServerSecretModel>(await secretResponse.Content.ReadAsStringAsync());
                    requestbody.FolderId = secretServerContainer.Id;
                    string content = JsonConvert.SerializeObject(requestbody);
                    HTTPClientHelper httpPutClientHelper = _httpClientHelper;
                    Uri requestPutUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + uniqueResourceSecret.Id);
                    string ssPutBaseUrl = await SSBaseUrl();
                    string platformPutUrl = await PlatformBaseUrl();
                    HttpResponseMessage newResponse = await httpPutClientHelper.PutJSONURI(requestPutUri, content, ssPutBaseUrl, platformPutUrl);
                    if (!newResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(newResponse);
                    }
                }
                else if (!secretResponse.IsSuccessStatusCode)
                {
                    return await SSErrorResponse(secretResponse);
                }
            }

            // Null signals success to ContainerPathOperations and ContainerResult.
            return null;
        }

        /// <summary>
        /// CreateContainerPatch called in Container PATCH operation to update the folder in secret server
        /// </summary>
        /// <param name="ssFolder"></param>
        /// <returns>Task<HttpResponseMessage></returns>
        [NonAction]
        public async Task<HttpResponseMessage>CreateContainerPatch(SecretServerFolder ssFolder)
        {
            // The folder's id chooses the URL and the serialized object is the PUT body; the raw
            // response is returned for the PATCH caller to inspect.
            string content = JsonConvert.SerializeObject(ssFolder);
            HTTPClientHelper httpClientHelper = _httpClientHelper;
            Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolder + ssFolder.Id.ToString());
            string ssBaseUrl = await SSBaseUrl();
            string platformUrl = await PlatformBaseUrl();
            return await httpClientHelper.PutJSONURI(requestUri, content, ssBaseUrl, platformUrl);
        }

        /// <summary>
        /// CreateSCIMFolder is a common API for securets called in Container GET and POST responses
        /// </summary>
        /// <param name="secretServerFolder"></param>
        /// <returns>Task<IActionResult></returns>
        [NonAction]
        private async Task<IActionResult> CreateSCIMFolder(SecretServerFolder secretServerFolder)
        {
            #region SCIM Container
            Container objContainer = new Container();
            // Container ids are the SCIM URN followed by the backend folder id. For example,
            // folder 12 becomes "urn:ietf:params:scim:schemas:pam:1.0:Container:12"; the same form
            // is used for the parent reference and for Meta.Location.
            objContainer.Id = "urn:ietf:params:scim:schemas:pam:1.0:Container:" + Convert.ToString(secretServerFolder.Id);
            objContainer.Name = secretServerFolder.FolderName;
            objContainer.DisplayName = secretServerFolder.FolderName;
            objContainer.Type = "Folder";
            objContainer.Parent.Value = "urn:ietf:params:scim:schemas:pam:1.0:Container:" + Convert.ToString(secretServerFolder.ParentFolderId);
            objContainer.Parent.Ref = new Uri((SCIMBaseUrl + "v2/containers/" + objContainer.Parent.Value));


            // A ParentFolderId of -1 marks a top-level folder.
            if (secretServerFolder.ParentFolderId == -1)
            {
                objContainer.Parent.Display = "Root Container";
            }
            else
            {
                // Otherwise the parent's name is the second-to-last segment of the
                // backslash-separated FolderPath. For example, "\Ops\Db" splits into "", "Ops" and
                // "Db", giving "Ops".
                var folderpaths = secretServerFolder.FolderPath.Split('\\');
                objContainer.Parent.Display = folderpaths[folderpaths.Length - 2];
            }
            #endregion
            #region SCIM Owner
            HTTPClientHelper httpClientOwnerHelper = _httpClientHelper;
            // The owner shown is the user behind the current backend session, read on each call,
            // not the owner sent in the request.
            Uri requestOwnerUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_Current_User);
            string ssOwnerBaseUrl = await SSBaseUrl();
            string platformOwnerUrl = await PlatformBaseUrl();
            HttpResponseMessage responseCurrentUser = await httpClientOwnerHelper.GetURI(requestOwnerUri, ssOwnerBaseUrl, platformOwnerUrl);
            if (!responseCurrentUser.IsSuccessStatusCode)
            {
                return await SSErrorResponse(responseCurrentUser);
            }
            SecretServerUserRecord objCurrentUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await responseCurrentUser.Content.ReadAsStringAsync());

            objContainer.Owner.Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + objCurrentUser.ID;
            objContainer.Owner.Ref = new Uri((SCIMBaseUrl + "v2/users/" + objContainer.Owner.Value));
            objContainer.Owner.Display = objCurrentUser.UserName;
            #endregion
            #region Meta data
            objContainer.Meta.ResourceType = "Container";
            // Created and LastModified both come from the current UTC time, passed through
            // DateTimeUtils.RemoveSeconds, at the moment the reply is built rather than from
            // stored folder data.
            objContainer.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
            objContainer.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
            // Used UniqueResource id for Location 
            objContainer.Meta.Location = new Uri((SCIMBaseUrl + "v2/containers/" + objContainer.Id));
            #endregion

            #region SCIM Secrets

            objContainer.PrivilegedData = new List<ContainerPrivilegedData>();

            // GetFolderSecret returns either the list of secrets or an error result. The dynamic
            // variable holds either one, and the type check decides which came back.
            dynamic privilegedData = await GetFolderSecret(Convert.ToString(secretServerFolder.Id));

            if (privilegedData is IActionResult)
            {
                return privilegedData;
            }
            objContainer.PrivilegedData = privilegedData;

            #endregion

            // The container is converted to a JToken and RemoveEmptyChildren is applied before it
            // becomes the OK value that ContainerResult rewraps.
            return await Task.FromResult(new OkObjectResult(Newtonsoft.Json.Linq.JToken.FromObject(objContainer).RemoveEmptyChildren()));
        }

        /// <summary>
        /// RemoveFolderSecret is called in PATCH operation to remove the folder from all secrets.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="containerId"></param>
        /// <returns></returns>
        [NonAction]
        private async Task<object> RemoveFolderSecret(string path, string containerId)
        {
            try
            {
                ScimFilter scimQuery = new();
                // Turns the SCIM path into a filter string through FormatStringSQLite and strips
                // the "privilegeddata." prefix. That leaves attribute names that refer to
                // ContainerPrivilegedData's own properties for the Dynamic LINQ Where below.
                var filterstring = scimQuery.FormatStringSQLite(path).ToString().Replace("privilegeddata.", "");
                // The folder's current secrets are the candidates for removal; an error result
                // from reading them is returned as it is.
                var secretResponse = await GetFolderSecret(containerId);
                if (secretResponse is IActionResult results)
                {
                    return results;
                }
                var secrets = secretResponse as List<ContainerPrivilegedData>;
                
                // A folder with no secrets returns null, which callers treat as success, even when
                // the path holds a filter.
                if (secrets.Count() > 0)
                {
                    // When ContainsAny reports one of "[", "." or "(" in the path, only secrets
                    // matching the filter are removed; otherwise every secret GetFolderSecret
                    // listed is.
                    bool scimOption = await scimQuery.ContainsAny(path, new String[] { "[", ".", "(" });
                    if (scimOption)
                    {
                        // CreateMultivaluedObjQuery returns either the query text for Where or an
                        // error result; a filter that matches no secret yields NoTarget.
                        dynamic responseQueryDlg = await CreateMultivaluedObjQuery(filterstring, path);
                        if (responseQueryDlg is string queryDlg)
                        {
                            secrets = secrets.AsQueryable().Where(queryDlg).ToList();
                            if (secrets.Count() == 0)
                            {
                                return await NoTarget(path, "");
                            }
                        }
                        else
                        {
                            return responseQueryDlg;
                        }
                    }

                    foreach (var secret in secrets)
                    {
                        SCIM.Models.UniqueResource uniqueResourceSecret = SCIM.Models.UniqueResource.GetInstance(secret.Value);
                        if (uniqueResourceSecret == null || uniqueResourceSecret?.ResourceType != "privilegeddata")
                        {
                            return await ResourceNotFound(secret.Value, "The resource type does not match.");
                        }
                        HTTPClientHelper httpClientHelper = _httpClientHelper;
                        Uri requestUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + uniqueResourceSecret.Id);
                        string ssBaseUrl = await SSBaseUrl();
                        string platformUrl = await PlatformBaseUrl();
                        HttpResponseMessage response = await httpClientHelper.GetURI(requestUri, ssBaseUrl, platformUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            SecretServerSecretModel ssSecretRecord = JsonConvert.DeserializeObject<SecretServerSecretModel>(await response.Content.ReadAsStringAsync());
                            // Setting FolderId to -1, the same value used for the root, moves the
                            // secret out of this folder. It uses the same read, change and
                            // write-back pattern that AddFolderSecret uses to move a secret in.
                            ssSecretRecord.FolderId = -1;
                            string content = JsonConvert.SerializeObject(ssSecretRecord);
                            HTTPClientHelper httpPutClientHelper = _httpClientHelper;
                            Uri requestPutUri = new(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + uniqueResourceSecret.Id);
                            string ssPutBaseUrl = await SSBaseUrl();
                            string platformPutUrl = await PlatformBaseUrl();
                            HttpResponseMessage newResponse = await httpPutClientHelper.PutJSONURI(requestPutUri, content, ssPutBaseUrl, platformPutUrl);
                            if (!newResponse.IsSuccessStatusCode)
                            {
                                return await SSErrorResponse(newResponse);
                            }
                        }
                        else
                        {
                            return await SSErrorResponse(response);
                        }
                    }

                }
                return null;
            }
            catch (Exception ex)
            {
                // Any exception, including a filter that Dynamic LINQ cannot parse, becomes a
                // NoTarget reply. The inner exception's message is preferred when there is one.
                return await NoTarget(path, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// GetFolderSecret is a common API for securets called in Container GET and POST responses
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns>List of ContainerPrivilegedData, or the error result</returns>
        [NonAction]
        private async Task<object> GetFolderSecret(string containerId)
        {
            List<ContainerPrivilegedData> privilegedData = new List<ContainerPrivilegedData>();
            HTTPClientHelper httpClientHelper = _httpClientHelper;
            // The folder id is formatted into the folder-secrets URL template, and a single GET
            // supplies all the records mapped below.
            Uri requestUri = new(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_FolderSecretsByIDUrls, containerId));
            string ssBaseUrl = await SSBaseUrl();
            string platformUrl = await PlatformBaseUrl();

            HttpResponseMessage response = await httpClientHelper.GetURI(requestUri, ssBaseUrl, platformUrl);
            if (response.IsSuccessStatusCode)
            {
                SecretServerSecretsSummaryRequestResponse secretServerSecrets = JsonConvert.DeserializeObject<SecretServerSecretsSummaryRequestResponse>(await response.Content.ReadAsStringAsync());
                foreach (SecretList record in secretServerSecrets.Records)
                {
                    // Each backend record becomes a SCIM reference. For example, record 42 named
                    // "db-admin" gives Value
                    // "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:42", Display "db-admin"
                    // and a Ref under SCIMBaseUrl + "v2/PrivilegedData/".
                    var containerPriv = new ContainerPrivilegedData()
                    {
                        Display = record.Name,
                        Value = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(record.Id),
                        Ref = new Uri(SCIMBaseUrl + "v2/PrivilegedData/urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + record.Id.ToString())
                    };
                    privilegedData.Add(containerPriv);
                }
                // An empty list is a valid result for a folder without secrets; callers tell
                // success from failure by checking for IActionResult.
                return privilegedData;
            }
            return await SSErrorResponse(response);
        }
        #endregion
    }
}
