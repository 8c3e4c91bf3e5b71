/*
 * Registers a Secret Server endpoint for SCIM use, for Admin users only. Post checks the submitted
 * credentials and refuses application or platform-integrated accounts. It then makes sure a "SCIM
 * <host>" folder exists with Owner rights for the acting user, creates or repairs a secret that
 * holds the credentials, shares that secret, and saves the changed endpoint. Other actions list
 * active sites and create or update SQL-backed custom reports. URLs are built by putting
 * ConfigManager.GetMethod() in front of the stored base and platform URLs, and tokens are reset
 * and fetched again whenever later calls must act as a different account. Helpers report failure
 * by returning an IActionResult and success by returning a value or null, and callers test the
 * returned type.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using scim;
using SCIM.ErrorHandling;
using SCIM.Helpers;
using SCIM.Models;

using SecretServer.Model;

using System.Security.Claims;

namespace SCIM.Controllers;
/// <summary>
/// Holds no state of its own beyond the injected helpers. Post carries its progress in the received
/// SSEndpoint, filling in FolderId and SecretId as it goes and saving the endpoint at the end.
/// </summary>
[Extensions.Log]
[Authorize(Roles = "Admin")]
[Route("SetUpSCIM")]
public class SetUpScimController : Controller
{
    /// <summary>
    /// Reads the stored Secret Server endpoints and saves updates to them.
    /// </summary>
    private readonly ConfigManager _configManager;
    private readonly HTTPClientHelper _httpClientHelper;
    private readonly SecretServerManager _ssManager;

    public SetUpScimController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager)
    {
        _configManager = configManager;
        _httpClientHelper = httpClientHelper;
        _ssManager = ssManager;
    }

    /// <summary>
    /// Runs the whole setup in order: validate, verify credentials, vet the account, get the user
    /// id, refresh the token, handle the folder, handle the secret, then save. Any step that fails
    /// returns at once with a 400 or with the upstream status.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Post([FromBody] SSEndpoint endpoint)
    {
        // A missing or unparseable body is rejected before any remote call is made.
        if (endpoint == null)
            return await Task.FromResult(new BadRequestObjectResult(ScimErrorDetail.ObjectNotNull()));

        // The signed-in user's claims record which Secret Server base URL the session was opened
        // against.
        var identity = HttpContextHelper.Current.User.Identity as ClaimsIdentity;

        // Refuses only a brand-new setup, meaning neither SecretId nor FolderId is set (null or
        // 0), that points at a server different from the session's SSBaseUrl claim. Requests that
        // carry an existing secret or folder id pass even when the server differs.
        if (identity.FindFirst("SSBaseUrl") != null && !string.IsNullOrEmpty(identity.FindFirst("SSBaseUrl").Value) && identity.FindFirst("SSBaseUrl").Value != endpoint.BaseURI && endpoint.SecretId is null or 0 && endpoint.FolderId is null or 0)
            return await Task.FromResult(new BadRequestObjectResult(SecretServer.Model.SSErrorType.UnauthenticatedUser));

        if (ModelState.IsValid)
        {
            // ss_BaseUrl gets the scheme prefix, and every later call in Post uses this full form.
            var ss_BaseUrl = (await ConfigManager.GetMethod()) + Convert.ToString(endpoint.BaseURI);
            var platformUrl = await ParsePlatformUrl(endpoint.PlatformURL);

            // Proves that the submitted user name, password and domain work before anything is
            // created; a rejection is turned into a 400 carrying Secret Server's error.
            var verifyResult = await _httpClientHelper.PostVerifyEndpoint(ss_BaseUrl, endpoint.UserName, endpoint.Password, endpoint.Domain, platformUrl);

            if (!verifyResult.IsSuccessStatusCode)
            {
                var error = await ConfigManager.SSError(verifyResult);
                return await Task.FromResult(new BadRequestObjectResult(error));
            }

            // The token from this check is used directly for the account checks below, instead of
            // the helper's stored session.
            var result = JsonConvert.DeserializeObject<SecretServerToken>(await verifyResult.Content.ReadAsStringAsync());

            // Returns either the numeric user id or an IActionResult. Any failure here is reported
            // as an invalid application account rather than as the upstream error.
            dynamic resultUser = await CurrentUserId(ss_BaseUrl, result.TokenValue, platformUrl);
            if (resultUser is IActionResult)
            {
                return await InvalidUser();
            }

            var userId = 0;

            // The user id from the previous call is appended to the users-by-id path to fetch that
            // user's full record.
            var userResponse = await _httpClientHelper.GetURIWithToken(new Uri(ss_BaseUrl + ScimConstants.SS_URL.SS_UsersByIDUrl + resultUser), result.TokenValue);

            //Check request is Successfull (e.g. HTTP 200)
            if (userResponse.IsSuccessStatusCode)
            {
                var userRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(await userResponse.Content.ReadAsStringAsync());
                // Only ordinary local users are accepted. Application accounts, and any account
                // whose PlatformIntegrationType is anything other than "None", end the request.
                if (userRecord.IsApplicationAccount || (userRecord.PlatformIntegrationType != "None"))
                {
                    return await InvalidUser();
                }
            }
            else
            {
                return await InvalidUser();
            }

            // Called without a token, so the lookup goes through GetURI with this base and
            // platform URL, not the token verified above. Its error response is passed through as
            // it is.
            dynamic resultObject = await CurrentUserId(ss_BaseUrl, "", platformUrl);
            if (resultObject is IActionResult)
            {
                return resultObject;
            }

            userId = resultObject;

            // Drops the stored token for this base/platform pair so that the next GetToken logs in
            // with the submitted credentials.
            _httpClientHelper.ResetSecretServerToken(ss_BaseUrl, platformUrl);

            verifyResult = await _httpClientHelper.GetToken(ss_BaseUrl, endpoint.UserName, endpoint.Domain, endpoint.Password, await ParsePlatformUrl(endpoint.PlatformURL), true);

            // Only a successful login continues the setup. A 404 is handled by the fallback branch
            // further down, and other failures fall through to return the endpoint unchanged with
            // 200.
            if (verifyResult.IsSuccessStatusCode)
            {
                // Folder and secret names end with this host name. High-availability setups use
                // the configured Program.HostName instead of the machine's DNS name.
                var hostName = Program.IsHighAvailabilitySetup ? Program.HostName : System.Net.Dns.GetHostName();

                // With no folder yet, a new one named "SCIM <host>" is created. A name clash
                // returns the dedicated FolderAlreadyExist error, and any other error returns only
                // its message.
                if (endpoint.FolderId is null or 0)
                {
                    dynamic response = await _ssManager.CreateFolder(endpoint, string.Concat("SCIM ", hostName), ss_BaseUrl);

                    if (response is SSErrorType error)
                    {
                        if (error.Type == SSErrorType.API_FolderAlreadyExist.Type)
                        {
                            return await Task.FromResult(new BadRequestObjectResult(SecretServer.Model.SSErrorType.API_FolderAlreadyExist));
                        }
                        else
                        {
                            return await Task.FromResult(new BadRequestObjectResult(error.Message));
                        }
                    }
                    else
                    {
                        // The new folder id is kept on the endpoint so the final save records it.
                        // Because this account created the folder, permissions are granted without
                        // switching accounts.
                        endpoint.FolderId = response;
                        resultObject = await CreateFolderPermissionForAdmin(endpoint, userId, ss_BaseUrl);

                        if (resultObject is IActionResult)
                        {
                            return resultObject;
                        }
                    }
                }
                else
                {
                    // For a folder that is already configured, the acting user is given Owner
                    // rights if missing; null means success.
                    resultObject = await CreateFolderPermissions(endpoint, userId, ss_BaseUrl);

                    if (resultObject is IActionResult)
                    {
                        // The folder is treated as gone when either the error's Message or its
                        // Type equals the name API_FolderDoesNotExist. It is then recreated,
                        // saved, and the secret is moved into it. The request still ends with a
                        // 400 carrying the FolderDoesNotExist type, and only a failed move is also
                        // logged.
                        if ((resultObject as ObjectResult).Value is SSErrorType newError && (newError.Message == nameof(SSErrorType.API_FolderDoesNotExist) || newError.Type == nameof(SSErrorType.API_FolderDoesNotExist)))
                        {
                            dynamic newFolderId = await _ssManager.CreateFolder(endpoint, string.Concat("SCIM ", hostName), ss_BaseUrl);

                            if (newFolderId is SSErrorType errorResult)
                            {
                                return await Task.FromResult(new BadRequestObjectResult(errorResult.Message));
                            }
                            else
                            {
                                endpoint.FolderId = newFolderId;

                                #region "Update config file"

                                // The new FolderId is saved before the secret is moved, so the
                                // stored config points at the recreated folder even if the move
                                // fails.
                                await _configManager.UpdateSSEndpoint(endpoint.Id, endpoint);

                                #endregion

                                // Sends a PATCH that sets the secret's folder to the new FolderId;
                                // the body marks the value as Dirty with the new id.
                                var resultPatch = await _httpClientHelper.PatchURI(HTTPClientHelper.ConstructRequestUri(ss_BaseUrl, string.Format(ScimConstants.SS_URL.SS_Add_Secret_Into_Folder, endpoint.SecretId)),
                                                                           JsonConvert.SerializeObject(new SecretDetailUpdateGeneral() { Dirty = true, Value = endpoint.FolderId }),
                                                                           ss_BaseUrl, platformUrl);

                                if (!resultPatch.IsSuccessStatusCode)
                                {
                                    await LogManager.Add(SecretServer.Model.SSErrorType.API_FolderDoesNotExist.Message, System.Net.HttpStatusCode.BadRequest);
                                    return await Task.FromResult(new BadRequestObjectResult(SecretServer.Model.SSErrorType.API_FolderDoesNotExist.Type));
                                }
                                else
                                {
                                    return await Task.FromResult(new BadRequestObjectResult(SecretServer.Model.SSErrorType.API_FolderDoesNotExist.Type));
                                }
                            }
                        }

                        // Any other permission failure from CreateFolderPermissions is returned as
                        // it is.
                        return resultObject;
                    }
                }

                // For a secret that already exists, its details are fetched. If that fetch fails,
                // SecretId is reset to 0 so the block below creates a new secret instead.
                if (endpoint.SecretId is > 0)
                {
                    //Get the secret detail
                    var resultSecretGet = await _httpClientHelper.GetURI(new Uri(ss_BaseUrl + ScimConstants.SS_URL.SS_SecretByIDUrl + Convert.ToString(endpoint.SecretId)), ss_BaseUrl, platformUrl);

                    if (resultSecretGet.IsSuccessStatusCode) //The request is successfull (200)
                    {
                        var value = JsonConvert.DeserializeObject<SecretServerSecretModel>(await resultSecretGet.Content.ReadAsStringAsync());

                        // The secret is rewritten only when it belongs to a different site than
                        // the one requested. Its subscriber data is reloaded first, then written
                        // back with PUT.
                        if (value.SiteId != endpoint.SiteId)
                        {
                            //get the subscriber
                            dynamic subscriber = await _ssManager.GetSubscriberById(value.Id, endpoint.BaseURI);

                            if (subscriber is SSErrorType errors)
                            {
                                return BadRequest(errors);
                            }

                            var updateResult = await _ssManager.CreateUpdateSecret(endpoint, subscriber, value.Id, "Put", string.Empty);//if permission not available then update secret permission

                            // CreateUpdateSecret returns a Subscriber on success, and anything
                            // else is treated as an SSErrorType.
                            if (updateResult is not SCIM.Models.Subscriber)
                            {
                                return await Task.FromResult(new BadRequestObjectResult((SSErrorType)updateResult));
                            }
                        }
                    }
                    else
                    {
                        // A secret that can't be read is abandoned, so the create branch below
                        // runs next.
                        endpoint.SecretId = 0;
                    }
                }

                // Creates the credential secret, named SS_SCIM_Secret_Name plus a space plus the
                // host name, storing the full base URL with scheme together with the submitted
                // user name and password.
                if (endpoint.SecretId is 0 or null)
                {
                    var subscriberUpdateRequest = new SCIM.Models.Subscriber
                    {
                        Name = string.Concat(ScimConstants.SS_URL.SS_SCIM_Secret_Name, " ", hostName),
                        BaseURI = ss_BaseUrl,
                        UserName = endpoint.UserName,
                        Password = endpoint.Password
                    };

                    var response = await _ssManager.CreateUpdateSecret(endpoint, subscriberUpdateRequest, 0, "Post", ScimConstants.SS_URL.SS_SCIM_Secret_Name);

                    if (response is SCIM.Models.Subscriber)
                    {
                        // The new secret's Id becomes the endpoint's SecretId, which the sharing
                        // and approval calls below depend on.
                        endpoint.SecretId = Convert.ToInt32((response as SCIM.Models.Subscriber).Id);
                    }
                    else
                    {
                        return await Task.FromResult(new BadRequestObjectResult((SSErrorType)response));
                    }

                    // Returns an IActionResult on failure, otherwise the last HttpResponseMessage
                    // it got.
                    var shareResult = await ShareSecret(endpoint, userId, ss_BaseUrl);
                    if (shareResult is IActionResult badrequest)
                    {
                        return badrequest;
                    }

                    //if workflow is enabled for admin permission then automatically we approved the request user request
                    if (shareResult is HttpResponseMessage shareResponse && shareResponse.IsSuccessStatusCode)
                    {
                        // Makes the acting user the approver. A failure here is only logged and
                        // does not stop the setup.
                        var approvedResult = await CreateSecretApproval(ss_BaseUrl, endpoint.SecretId, userId, platformUrl);
                        if (approvedResult is HttpResponseMessage approvedResponse && !approvedResponse.IsSuccessStatusCode)
                        {
                            await LogManager.Add(SecretServer.Model.SSErrorType.Workflow_failed.Message, System.Net.HttpStatusCode.BadRequest);
                        }
                    }
                }

                // A null result from saving is reported as a 400 with the ObjectNotNull error.
                if (await _configManager.UpdateSSEndpoint(endpoint.Id, endpoint) == null)
                {
                    return await Task.FromResult(new BadRequestObjectResult(ScimErrorDetail.ObjectNotNull()));
                }
            }
            else if (verifyResult.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var tokenResult = await _httpClientHelper.GetVerifyEndpoint(Convert.ToString(ss_BaseUrl), ScimConstants.SS_URL.SS_Token_EndPoint, endpoint.UserName, endpoint.Password);

                return await Task.FromResult(new ObjectResult(JsonConvert.DeserializeObject<dynamic>(await tokenResult.Content.ReadAsStringAsync()))
                {
                    StatusCode = Convert.ToInt32(tokenResult.StatusCode)
                });
            }
        }
        else
        {
            // Gathers every validation message from all model properties into one flat list for
            // the 400 response.
            var modelStateError = new List<string>();

            foreach (var error in ModelState)
            {
                foreach (var msg in error.Value.Errors)
                {
                    modelStateError.Add(msg.ErrorMessage);
                }
            }

            return await Task.FromResult(new BadRequestObjectResult(modelStateError));
        }

        // The response carries the endpoint including any FolderId and SecretId filled in above.
        return await Task.FromResult(new OkObjectResult(endpoint));
    }

    /// <summary>
    /// Returns the active sites sorted by SiteId. A fetch failure is logged and still answered with
    /// 200 and an empty list.
    /// </summary>
    [HttpPost("Sites")]
    public async Task<IActionResult> SecretServerSites([FromBody] SSEndpoint endpoint)
    {
        var baseUrl = await ConfigManager.GetMethod() + endpoint.BaseURI;
        var platformUrl = await ParsePlatformUrl(endpoint.PlatformURL);

        var identity = HttpContextHelper.Current.User.Identity as ClaimsIdentity;

        // When the session belongs to a different server, its stored token is dropped. A new login
        // with the request's credentials happens only if this base and platform pair, compared
        // case-insensitively, is already a stored endpoint.
        if (identity.FindFirst("SSBaseUrl") != null && !string.IsNullOrEmpty(identity.FindFirst("SSBaseUrl").Value) && identity.FindFirst("SSBaseUrl").Value != endpoint.BaseURI)
        {
            _httpClientHelper.ResetSecretServerToken(baseUrl, platformUrl);

            var ssEndpoints = await _configManager.GetSSEndpoints();
            if (ssEndpoints.Exists(x => x.BaseURI.ToUpperInvariant() == endpoint.BaseURI.ToUpperInvariant() && x.PlatformURL.ToUpperInvariant() == endpoint.PlatformURL.ToUpperInvariant()))
            {
                var tokenResult = await _httpClientHelper.GetToken(await ConfigManager.GetMethod() + endpoint.BaseURI, endpoint.UserName, endpoint.Domain, endpoint.Password, platformUrl, true);
            }
        }
        else
        {
            // The token map key is the base URL alone, or base and platform joined by "||". For
            // example, base B with platform P gives the key "B||P", while an empty platform gives
            // just "B".
            HTTPClientHelper.SS_Token_Mapping.TryGetValue(string.IsNullOrEmpty(platformUrl) ? baseUrl : string.Format("{0}||{1}", baseUrl, platformUrl), out SecretServerToken tokenObject);

            // Logs in again with the signed-in user's Name and Password claims when there is no
            // token, the token value is empty, or ExpiresTime has already passed in UTC.
            if (tokenObject is null || string.IsNullOrEmpty(tokenObject.TokenValue) || !(DateTime.UtcNow <= tokenObject.ExpiresTime)) // checking when platform mapping token is not available
            {
                var tokenResult = await _httpClientHelper.GetToken(await ConfigManager.GetMethod() + endpoint.BaseURI, identity.FindFirst(ClaimTypes.Name)?.Value, endpoint.Domain, identity.FindFirst("Password")?.Value, platformUrl, true);
            }
        }

        // Starts empty so that a failed fetch still produces a valid, empty result.
        List<SecretServerSite> data = new();

        var resultJson = await _httpClientHelper.GetURI(new Uri(baseUrl + ScimConstants.SS_URL.SS_Get_Sites), baseUrl, platformUrl);

        if (resultJson.IsSuccessStatusCode)
        {
            data = JsonConvert.DeserializeObject<List<SecretServerSite>>(await resultJson.Content.ReadAsStringAsync());
        }
        else
        {
            await LogManager.Add(SecretServer.Model.SSErrorType.Failed_To_Fetch_Sites.Message, resultJson.StatusCode, resultJson);
        }

        return Ok(data.Where(x => x.Active).OrderBy(x => x.SiteId));
    }

    /// <summary>
    /// Makes sure the secret has a personal permission for the user and a group permission for
    /// group 1, creating Owner and View entries only where the lookup returns no records. Returns a
    /// 400 result on the first failure. Otherwise it returns the last response, which is the group
    /// lookup or the group create, and the caller checks that response's success before requesting
    /// approval.
    /// </summary>
    [NonAction]
    private async Task<object> ShareSecret(SSEndpoint endpoint, int userId, string baseURI)
    {
        //map peronal permission
        var result = await _httpClientHelper.GetURI(new Uri(baseURI + string.Format(ScimConstants.SS_URL.SS_All_User_SecretPermissions, userId, endpoint.SecretId)), baseURI, await ParsePlatformUrl(endpoint.PlatformURL));
        if (result.IsSuccessStatusCode)
        {
            var resultPermissions = JsonConvert.DeserializeObject<SecretServerSecretPermissionSummaryRequestResponse>(await result.Content.ReadAsStringAsync());
            // Any existing personal record, whatever its role, counts as already shared.
            if (!resultPermissions.Records.Any())
            {
                //create owner permission for logged-In secret-server user for this secret
                var permissions = new SecretServerCreateSecretPermission
                {
                    UserId = userId,
                    SecretId = endpoint.SecretId,
                    SecretAccessRoleName = "Owner"
                };

                result = await CreateSecretPermissions(endpoint, permissions, baseURI);

                if (!result.IsSuccessStatusCode)
                {
                    var error = await ConfigManager.SSError(result);
                    return await Task.FromResult(new BadRequestObjectResult(error));
                }
            }
        }
        else
        {
            var error = await ConfigManager.SSError(result);
            return await Task.FromResult(new BadRequestObjectResult(error));
        }

        //map group permission
        result = await _httpClientHelper.GetURI(new Uri(baseURI + string.Format(ScimConstants.SS_URL.SS_All_Group_SecretPermissions, 1, endpoint.SecretId)), baseURI, await ParsePlatformUrl(endpoint.PlatformURL));
        if (result.IsSuccessStatusCode)
        {
            var resultPermissions = JsonConvert.DeserializeObject<SecretServerSecretPermissionSummaryRequestResponse>(await result.Content.ReadAsStringAsync());
            if (!resultPermissions.Records.Any())
            {
                //create View Permission for all user for this secret
                var permissions = new SecretServerCreateSecretPermission
                {
                    GroupId = 1,
                    SecretId = endpoint.SecretId,
                    SecretAccessRoleName = "View"
                };

                result = await CreateSecretPermissions(endpoint, permissions, baseURI);
                if (!result.IsSuccessStatusCode)
                {
                    var error = await ConfigManager.SSError(result);
                    return await Task.FromResult(new BadRequestObjectResult(error));
                }
            }
        }
        else
        {
            var error = await ConfigManager.SSError(result);
            return await Task.FromResult(new BadRequestObjectResult(error));
        }

        // The returned value is a successful HttpResponseMessage whichever branch ran.
        return result;
    }

    /// <summary>
    /// Sends the serialized permission with POST to the secret-permission endpoint and returns the
    /// raw response, so callers must check its status themselves.
    /// </summary>
    [NonAction]
    public async Task<dynamic> CreateSecretPermissions(SSEndpoint endpoint, SecretServerCreateSecretPermission permission, string baseURI)
    {
        return await _httpClientHelper.PostJSONURI(HTTPClientHelper.ConstructRequestUri(baseURI, ScimConstants.SS_URL.SS_CreateSecretPermissions),
                                                                JsonConvert.SerializeObject(permission),
                                                                baseURI, await ParsePlatformUrl(endpoint.PlatformURL));
    }

    /// <summary>
    /// Sets the secret's approval rule to require editors' approval, with the given user as the
    /// only approver. Both fields are marked Dirty, and the raw PUT response is returned.
    /// </summary>
    [NonAction]
    public async Task<object> CreateSecretApproval(string BaseURI, int? secretId, int userId, string platformUrl = "")
    {
        var content = new SecretSecurityApprovalDetail()
        {
            Approvers = new UpdateFieldValues() { Dirty = true, Value = new int[] { userId } },
            RequireApprovalType = new SecretApprovalType { Dirty = true, Value = "RequireEditorsApproval" }
        };

        SecretServerSecretSecurityApproval requestModel = new()
        {
            Data = content
        };

        return await _httpClientHelper.PutJSONURI(HTTPClientHelper.ConstructRequestUri(BaseURI, string.Format(ScimConstants.SS_URL.SS_SecretApproval, secretId)),
                                                                JsonConvert.SerializeObject(requestModel),
                                                                BaseURI, platformUrl);
    }

    /// <summary>
    /// If the user has no entry in the folder's permission list, the code first logs in as the
    /// account of the endpoint already stored for this base URL. It posts an Owner folder and
    /// secret grant under that token, then resets and fetches a token for the request's credentials
    /// again. Returns null when the grant succeeds or the user already has a permission, and a 400
    /// result otherwise.
    /// </summary>
    [NonAction]
    /// <summary>
    /// create folder permission for new user or update admin user
    /// </summary>
    /// <param name="endpoint"></param>
    /// <param name="userId"></param>
    /// <param name="baseURI"></param>
    /// <returns></returns>
    public async Task<object> CreateFolderPermissions(SSEndpoint endpoint, int userId, string baseURI)
    {
        var platformUrl = await ParsePlatformUrl(endpoint.PlatformURL);
        //check for the permission of folder and if permissions not exist then create it.
        var result = await _httpClientHelper.GetURI(new Uri(baseURI + ScimConstants.SS_URL.SS_FolderPermissionsByIDUrl + endpoint.FolderId.ToString()), baseURI, platformUrl);
        if (result.IsSuccessStatusCode)
        {
            var folderPermissions = JsonConvert.DeserializeObject<SecretServerFolderPermissionSummaryRequestResponse>(await result.Content.ReadAsStringAsync());
            if (!folderPermissions.Records.Exists(x => x.UserId == userId))
            {
                var ssEndpointController = new SSEndpointController(_configManager);
                // Looks up the stored endpoint by the full base URL; its saved user name,
                // password, domain and platform URL supply the granting account.
                var oldSSendpoint = await ssEndpointController.GetSSEndpoint(baseURI);
                platformUrl = await ParsePlatformUrl(oldSSendpoint.PlatformURL);
                _httpClientHelper.ResetSecretServerToken(baseURI, platformUrl);
                var resultToken = await _httpClientHelper.GetToken(baseURI, oldSSendpoint.UserName, oldSSendpoint.Domain, oldSSendpoint.Password, await ParsePlatformUrl(oldSSendpoint.PlatformURL), true);
                // The stored token stays switched to the older account if this login fails,
                // because the early return skips the switch back.
                if (resultToken is HttpResponseMessage success && success.IsSuccessStatusCode)
                {
                    var folderPermissionRequest = new SecretServerCreateFolderPermission
                    {
                        UserId = userId,
                        FolderId = endpoint.FolderId,
                        SecretAccessRoleName = "Owner",
                        FolderAccessRoleName = "Owner"
                    };

                    //condition: Could modify the existing secret to add new permission
                    result = await _httpClientHelper.PostJSONURI(
                                                            HTTPClientHelper.ConstructRequestUri(baseURI, ScimConstants.SS_URL.SS_CreateFolderPermission),
                                                            JsonConvert.SerializeObject(folderPermissionRequest),
                                                            baseURI,
                                                            platformUrl);

                    if (!result.IsSuccessStatusCode)
                    {
                        var error = await ConfigManager.SSError(result);
                        return await Task.FromResult(new BadRequestObjectResult(error));
                    }

                    // Switches the stored token back to the request's account. The result of that
                    // login is ignored.
                    platformUrl = await ParsePlatformUrl(endpoint.PlatformURL);
                    _httpClientHelper.ResetSecretServerToken(baseURI, platformUrl);
                    //refreshing the token so, it can apply the creteria for secret
                    _ = await _httpClientHelper.GetToken(baseURI, endpoint.UserName, endpoint.Domain, endpoint.Password, await ParsePlatformUrl(endpoint.PlatformURL), true);
                }
                else
                {
                    var error = await ConfigManager.SSError(resultToken);
                    return await Task.FromResult(new BadRequestObjectResult(error));
                }

                return null;// successfull
            }
            else
            {
                return null;// successfull
            }
        }
        else
        {
            var error = await ConfigManager.SSError(result);
            return await Task.FromResult(new BadRequestObjectResult(error));
        }
    }

    /// <summary>
    /// Does the same Owner grant as CreateFolderPermissions, but with the current token and no
    /// account switch. It is used right after the request's own account has created the folder.
    /// Returns null on success or when a permission already exists.
    /// </summary>
    [NonAction]
    /// <summary>
    /// create folder permission for new user
    /// </summary>
    /// <param name="endpoint"></param>
    /// <param name="userId"></param>
    /// <param name="baseURI"></param>
    /// <returns></returns>
    public async Task<object> CreateFolderPermissionForAdmin(SSEndpoint endpoint, int userId, string baseURI)
    {
        //check for the permission of folder and if permissions not exist then create it.
        var resultPermission = await _httpClientHelper.GetURI(new Uri(baseURI + ScimConstants.SS_URL.SS_FolderPermissionsByIDUrl + endpoint.FolderId.ToString()), baseURI, await ParsePlatformUrl(endpoint.PlatformURL));
        if (resultPermission.IsSuccessStatusCode)
        {
            var folderPermissions = JsonConvert.DeserializeObject<SecretServerFolderPermissionSummaryRequestResponse>(await resultPermission.Content.ReadAsStringAsync());
            if (!folderPermissions.Records.Exists(x => x.UserId == userId))
            {
                var folderPermissionRequest = new SecretServerCreateFolderPermission
                {
                    UserId = userId,
                    FolderId = endpoint.FolderId,
                    SecretAccessRoleName = "Owner",
                    FolderAccessRoleName = "Owner"
                };

                //condition: Could modify the existing secret to add new permission
                resultPermission = await _httpClientHelper.PostJSONURI(
                                                        HTTPClientHelper.ConstructRequestUri(baseURI, ScimConstants.SS_URL.SS_CreateFolderPermission),
                                                        JsonConvert.SerializeObject(folderPermissionRequest),
                                                        baseURI, await ParsePlatformUrl(endpoint.PlatformURL));
                if (!resultPermission.IsSuccessStatusCode)
                {
                    var error = await ConfigManager.SSError(resultPermission);
                    return await Task.FromResult(new BadRequestObjectResult(error));
                }
            }
        }
        else
        {
            var error = await ConfigManager.SSError(resultPermission);
            return await Task.FromResult(new BadRequestObjectResult(error));
        }

        return null;
    }

    /// <summary>
    /// With an empty token, the request goes through the helper's session for the base and platform
    /// URL; otherwise it sends the given token directly. Success returns the "id" field as an int.
    /// Failure wraps the error body in an ObjectResult carrying the upstream status code.
    /// </summary>
    [NonAction]
    public async Task<object> CurrentUserId(string baseURI, string token = "", string platformUrl = "")
    {
        var response = new HttpResponseMessage();

        if (string.IsNullOrEmpty(token))
        {
            response = await _httpClientHelper.GetURI(new Uri(baseURI + ScimConstants.SS_URL.SS_CurrentUser), baseURI, platformUrl);
        }
        else
        {
            response = await _httpClientHelper.GetURIWithToken(new Uri(baseURI + ScimConstants.SS_URL.SS_CurrentUser), token);
        }

        if (response.IsSuccessStatusCode)
        {
            var jsonObj = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync());

            return Convert.ToInt32(jsonObj["id"]);
        }
        else
        {
            // The error body is parsed as JSON, so the client receives Secret Server's own error
            // object with the same status.
            var jsonObj = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync());
            return new ObjectResult(jsonObj)
            {
                StatusCode = Convert.ToInt32(response.StatusCode)
            };
        }
    }

    /// <summary>
    /// Logs the full message but returns only the error's Type to the client, as a 400.
    /// </summary>
    [NonAction]
    public async Task<IActionResult> InvalidUser()
    {
        await LogManager.Add(SecretServer.Model.SSErrorType.Invalid_Application_Account.Message, System.Net.HttpStatusCode.BadRequest);

        return await Task.FromResult(new BadRequestObjectResult(SecretServer.Model.SSErrorType.Invalid_Application_Account.Type));
    }

    [HttpPost("RefreshReports")]
    public async Task<IActionResult> RefreshReports([FromBody] SSEndpoint endpoint)
    {
        var ss_BaseUrl = (await ConfigManager.GetMethod()) + endpoint.BaseURI;
        var platformUrl = await ParsePlatformUrl(endpoint.PlatformURL);

        var resultJson = await _httpClientHelper.GetURI(new Uri(ss_BaseUrl + ScimConstants.SS_URL.SS_All_Report), ss_BaseUrl, platformUrl);

        if (resultJson.IsSuccessStatusCode)
        {
            var secretServerReportResponse = JsonConvert.DeserializeObject<SecretServerReportSummaryRequestResponse>(await resultJson.Content.ReadAsStringAsync());

            // If the report list is missing, nothing is written and the action still returns 200.
            if (secretServerReportResponse?.ReportList != null)
            {
                foreach (var report in ScimConstants.SS_URL.SS_Reports)
                {
                    if (secretServerReportResponse.ReportList.Exists(x => x.Name == report.Key))
                    {
                        Dictionary<string, string> updateReport = new Dictionary<string, string>();
                        // An existing report keeps its id, which is also appended to the
                        // custom-report path in the PUT below.
                        updateReport.Add("id", Convert.ToString(secretServerReportResponse.ReportList.Find(x => x.Name == report.Key)?.ID));
                        updateReport.Add("name", report.Key);
                        // FirstOrDefault over the category map gives a null Value when the report
                        // name has no category entry.
                        updateReport.Add("categoryId", ScimConstants.SS_URL.SS_Reports_Categories.FirstOrDefault(x => x.Key == report.Key).Value);
                        updateReport.Add("reportSql", System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, string.Format("SqlQuery/{0}", report.Value))));
                        updateReport.Add("description", report.Key);
                        // Only updates send a page size; new reports are created without one.
                        updateReport.Add("pageSize", ScimConstants.SS_URL.SS_Report_Page_Size);

                        resultJson = await _httpClientHelper.PutURI(HTTPClientHelper.ConstructRequestUri(ss_BaseUrl, ScimConstants.SS_URL.SS_Create_Custom_Report + Convert.ToString(updateReport["id"])), updateReport, ss_BaseUrl, platformUrl);

                        if (!resultJson.IsSuccessStatusCode)
                        {
                            var error = await ConfigManager.SSError(resultJson);
                            return new BadRequestObjectResult(error);
                        }
                    }
                    else
                    {
                        Dictionary<string, string> createReport = new Dictionary<string, string>();
                        createReport.Add("name", report.Key);
                        createReport.Add("categoryId", ScimConstants.SS_URL.SS_Reports_Categories.FirstOrDefault(x => x.Key == report.Key).Value);
                        createReport.Add("reportSql", System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, string.Format("SqlQuery/{0}", report.Value))));
                        createReport.Add("description", report.Key);

                        // New reports go to the custom-report path without an id, using POST.
                        resultJson = await _httpClientHelper.PostURI(HTTPClientHelper.ConstructRequestUri(ss_BaseUrl, ScimConstants.SS_URL.SS_Create_Custom_Report), createReport, ss_BaseUrl, platformUrl);

                        if (!resultJson.IsSuccessStatusCode)
                        {
                            var error = await ConfigManager.SSError(resultJson);
                            return new BadRequestObjectResult(error);
                        }
                    }
                }
            }

            return Ok();
        }
        else
        {
            var error = await ConfigManager.SSError(resultJson);
            return new BadRequestObjectResult(error);
        }
    }

    /// <summary>
    /// Puts the GetMethod() prefix in front of a non-empty platform URL. A null or empty value
    /// gives an empty string, which callers pass along to mean that no platform is used.
    /// </summary>
    [NonAction]
    public async Task<string> ParsePlatformUrl(string url)
    {
        return !string.IsNullOrEmpty(url) ? await ConfigManager.GetMethod() + url : string.Empty;
    }
}
