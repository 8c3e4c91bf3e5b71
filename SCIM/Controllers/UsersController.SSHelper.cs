/*
 * Exposes the SCIM v2 user endpoints for listing, reading, creating, replacing, patching and
 * deleting users, plus role sync and password-link and activation-code helpers. Each endpoint
 * translates SCIM JSON into calls on the remote user API through _sSHelper and _httpClientHelper,
 * and maps the replies back to SCIM shapes through _userHelper. Callers need the Application role
 * and must pass the SSTokenFilter and UniqueResourceFilter service filters. Every action reads the
 * optional Domain header and forwards it on each remote call. Most mutating actions first look the
 * user up with GetById, refuse locked users with UserLock, and re-read the user after writing so
 * the response shows the final remote state. Remote failures become SCIM errors via
 * ConfigManager.SSError, and exceptions escaping an action are logged through LoggingHelper and
 * answered with 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Data;
using SCIM.ErrorHandling;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models.Users;
using SecretServer.Model;
using System.Collections.Specialized;
using System.Dynamic;
using System.Net;
using System.Net.Http;

namespace SCIM.Controllers
{
    [Route("v2/users")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    [Log]
    public partial class UsersController : BaseController
    {
        /// <summary>
        /// Returns one page of users as a SCIM list response. startIndex and count default to 1 and
        /// 1000 and are substituted into the list URL together with filter. Each returned record
        /// then gets its roles through one extra awaited remote call per user, so the page size
        /// directly sets the number of outbound requests. A 404 from the list call is answered by
        /// looking the user up by user name with the same filter text.
        /// </summary>
        public async Task<IActionResult> ListUsers([FromQuery(Name = "startIndex")] int startIndex = 1, [FromQuery(Name = "count")] int count = 1000, [FromQuery(Name = "filter")] string? filter = null)
        {
            try
            {
                // A missing Domain header compares equal to StringValues.Empty and becomes "";
                // otherwise the header value converts to a string. The later actions repeat this
                // same derivation.
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                // The URL template is rewritten by replacing the literal tokens startIndex, count
                // and filter, in that order. For example, startIndex=11 and count=10 put 11 and 10
                // into the URL. A null filter makes String.Replace remove the filter token instead
                // of failing.
                string endPoint = ScimConstants.SS_URL.LIST_USERS.Replace("startIndex", startIndex.ToString()).Replace("count", count.ToString()).Replace("filter", filter);
                HttpResponseMessage result = await _sSHelper.GetDomain(endPoint, domain);

                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var stringData = await result.Content.ReadAsStringAsync();
                    var ssUsers = JsonConvert.DeserializeObject<SercretServerUsers>(stringData);
                    // Each listed record is copied into a new SecretServerUserRecord with enabled
                    // forced to true, whatever the listed record says. Roles are left unset here
                    // and filled in by the loop below.
                    var UsersModel = ssUsers!.records!.Select(record => new SecretServerUserRecord
                    {
                        id = record.id,
                        displayName = record.displayName,
                        userName = record.userName,
                        emailAddress = record.emailAddress,
                        domain = record.domain,
                        enabled = true,
                        firstName = record.firstName,
                        lastName = record.lastName
                    }).ToList();
                    // Roles are fetched one user at a time. A non-200 roles reply leaves that
                    // user's roles unset but does not fail the page.
                    foreach (var record in UsersModel)
                    {
                        var rolesResult = await _sSHelper.GetSrecretServerRoles(record.id, domain);

                        if (rolesResult.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            var rolesData = await rolesResult.Content.ReadAsStringAsync();
                            var userModelWithRole = JsonConvert.DeserializeObject<SercretServerUsers>(rolesData);
                            // The roles reply is deserialized with the same list type as users,
                            // and only each record's roleName is kept.
                            var roles = userModelWithRole!.records!.Select(record => record.roleName);
                            string propertyName = "roles";
                            // Role names are joined with commas, so Admin and Auditor become
                            // "Admin,Auditor". The result is written to the record's roles
                            // property by reflection.
                            string propertyValue = string.Join(",", roles);
                            record.GetType().GetProperty(propertyName).SetValue(record, propertyValue);
                        }
                    }

                    // The remote total, startIndex and count go to ToScimListResponse so the list
                    // response can report its paging values alongside the page of records.
                    return new OkObjectResult(_userHelper.ToScimListResponse(UsersModel, ssUsers.total, startIndex, count!));
                }
                if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // On a 404 the raw filter string, possibly null, is handed to
                    // GetUserByUserName, and its result becomes this action's result.
                    return await GetUserByUserName(filter);
                }
                // Any other list status is turned into a SCIM error body by ConfigManager.SSError
                // and returned as 400.
                var ssError = await ConfigManager.SSError(result);

                return await Task.FromResult(new BadRequestObjectResult(ssError));

            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                // The log text uses the inner exception's details when there are any, and the
                // whole exception otherwise. The response body is the inner exception object
                // itself.
                logging.Exception("SS-UserDetails-API-Listing users", ex.InnerException?.ToString() ?? ex.ToString());
                return new BadRequestObjectResult(ex.InnerException);
            }
        }

        /// <summary>
        /// Looks up one user by Id and returns it as a SCIM resource built with the request's
        /// domain. A 200 with a non-empty body is required before parsing. A locked user is refused
        /// with UserLock instead of being returned, 404 maps to UserNotExist, and every other
        /// outcome goes through SSError.
        /// </summary>
        [HttpGet("{Id}")]
        public async Task<ActionResult> GetUserDetailsById(string Id)
        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                HttpResponseMessage msg = await _sSHelper.GetById(Id, domain);

                // The body is read before the status check, so an empty 200 reply fails the
                // condition below and ends in the SSError result.
                var content = await msg.Content.ReadAsStringAsync();

                if (content != string.Empty && msg.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The reply is parsed dynamically so flags such as isLocked can be read
                    // without a typed model. The same dynamic object is then handed to
                    // ToScimResource.
                    dynamic userModel = JsonConvert.DeserializeObject(content);
                    if (userModel!.isLocked == true)
                    { return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Please unlock the user using unlock option or try after 30 seconds.")); }
                    else
                        return new OkObjectResult(_userHelper.ToScimResource(userModel, domain));
                }
                if (msg.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                }
                var ssError = await ConfigManager.SSError(msg);
                return await Task.FromResult(new BadRequestObjectResult(ssError));
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-UserDetails-API", ex.ToString());
                // Here the full exception text is both logged and returned as the 400 body.
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        /// <summary>
        /// This API will get the system generated password change link for a corresponding IDP user.
        /// </summary>
        /// <returns> UserCode.</returns>
        [HttpGet("GeneratePasswordLink/{Id}")]       
        public async Task<IActionResult> GenerateItemCode(string Id)
        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                // The user is read first so that the lock state and the password flags can decide
                // whether an item code may be requested.
                HttpResponseMessage msg = await _sSHelper.GetById(Id, domain);
                var content = await msg.Content.ReadAsStringAsync();
                if (content != string.Empty && msg.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    dynamic userModel = JsonConvert.DeserializeObject(content);
                    if (userModel!.isLocked == true)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Please unlock the user using unlock option or try after 30 seconds."));
                    }
                    // An item code is requested only when at least one of isNoPasswordConfigured,
                    // isPasswordResetNeeded or isSelfResetEnabled is true. A user with all three
                    // false gets the BadParams message below without any ChangeItemCode call.
                    if (userModel.isNoPasswordConfigured == true || userModel.isPasswordResetNeeded == true || userModel.isSelfResetEnabled == true)
                    {

                        HttpResponseMessage result = await _sSHelper.ChangeItemCode(Id, domain);
                        var itemCodeContent = await result.Content.ReadAsStringAsync();
                        if (itemCodeContent != string.Empty && result.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // The ChangeItemCode reply is parsed and returned unchanged as the 200
                            // payload.
                            dynamic changeUser = JsonConvert.DeserializeObject(itemCodeContent);

                            return Ok(changeUser);
                        }
                    }
                    // This message is returned both when no password flag is set and when
                    // ChangeItemCode fails or returns an empty body, so the caller cannot tell
                    // these cases apart.
                    return new BadRequestObjectResult(ScimErrorDetail.BadParams("Please select Assign Password or No Password Required or Password is Expired or Password Reset Needed option."));

                }
                // A 404 from the initial lookup means the Id is unknown; every other failed lookup
                // is passed through SSError.
                if (msg.StatusCode == System.Net.HttpStatusCode.NotFound)
                {

                    return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                }
                var ssError = await ConfigManager.SSError(msg);
                return await Task.FromResult(new BadRequestObjectResult(ssError));
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-UserDetailsResource-API", ex.ToString());
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        /// <summary>
        /// This API will generate the activation code for a corresponding IDP user.
        /// </summary>
        public async Task<IActionResult> GenerateActiveCode(string Id, string? itemCode)
        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                // This action uses the same lookup-and-lock gate as GenerateItemCode but checks no
                // password flags, so any unlocked user goes on to GenerateActiveCode.
                HttpResponseMessage msg = await _sSHelper.GetById(Id, domain);
                var content = await msg.Content.ReadAsStringAsync();

                if (content != string.Empty && msg.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    dynamic userModel = JsonConvert.DeserializeObject(content);
                    if (userModel!.isLocked == true)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Please unlock the user using unlock option or try after 30 seconds."));
                    }                  

                    // itemCode is forwarded as given. The null-forgiving operator only silences
                    // the compiler, so a missing query value reaches the helper as null.
                    HttpResponseMessage result = await _sSHelper.GenerateActiveCode(Id, domain, itemCode!);
                    var activeCodeContent = await result.Content.ReadAsStringAsync();
                    if (activeCodeContent != string.Empty && result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // A 200 activation reply with a non-empty body is parsed and returned to
                        // the caller as is.
                        dynamic changeUser = JsonConvert.DeserializeObject(activeCodeContent);

                        return Ok(changeUser);
                    }
                    // Any non-200 or empty activation reply returns this fixed BadParams message,
                    // and the remote error body is not passed on.
                    return new BadRequestObjectResult(ScimErrorDetail.BadParams("Please select Assign Password or No Password Required or Password is Expired or Password Reset Needed option."));
                }
                if (msg.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                }
                var ssError = await ConfigManager.SSError(msg);
                return await Task.FromResult(new BadRequestObjectResult(ssError));
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-UserDetailsResource-API", ex.ToString());
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        /// <summary>
        /// Creates a user from a SCIM body. Validation runs first: domain derivation, a single
        /// primary email, and model state. After the remote create succeeds, follow-up calls may
        /// register the user with the directory, set a password, copy SCIM attributes into named
        /// fields, set the external id and reconcile roles. The user is then re-read for the 201
        /// response, whose location string is empty.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddUser(JObject body)
        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                // With no Domain header, a userName containing '@' lets Domain(body, userName)
                // supply the domain. A blank userName, or one without '@', leaves the domain
                // empty.
                if (string.IsNullOrWhiteSpace(domain))
                {
                    var userName = Convert.ToString(body.GetValue("userName"));
                    if (!string.IsNullOrWhiteSpace(userName) && userName.Contains('@'))
                    { domain = Domain(body, userName); }
                }
                // cnt counts the email entries whose primary token equals CommonConstants.True.
                // For example, three emails with two flagged primary give cnt = 2, which is
                // rejected with 400 before any remote call.
                int cnt = 0;
                if (body.ContainsKey("emails"))
                {
                    var emails = _userHelper.InnerListData(Convert.ToString(body["emails"]) ?? "").ToList();
                    if (emails.Count > 0)
                    {
                        foreach (JToken Token in emails)
                        {
                            if (Token.SelectToken("primary")!.ToString() == CommonConstants.True) { cnt++; }
                        }
                    }
                    if (cnt > 1) { return StatusCode((int)System.Net.HttpStatusCode.BadRequest, ScimErrorDetail.BadParams("primary can not be true for multiple email address")); }
                }

                // When model state is invalid, every error message is collected at the end of the
                // method into one BadParams response.
                if (ModelState.IsValid)
                {
                    // ToUserResource maps the SCIM body to JSON for SecretServerUserRecord. That
                    // record is the AddIntoBatAPI payload and also supplies the roles string that
                    // role reconciliation compares against below.
                    var userJson = _userHelper.ToUserResource(body);
                    var user = Newtonsoft.Json.JsonConvert.DeserializeObject<SecretServerUserRecord>(userJson);

                    using HttpResponseMessage msg = await _sSHelper.AddIntoBatAPI(domain, user!);
                    string result = await msg.Content.ReadAsStringAsync();
                    // Both 201 and 200 count as success. The reply is parsed dynamically into cr,
                    // whose id drives every follow-up call.
                    if (msg.StatusCode is System.Net.HttpStatusCode.Created or System.Net.HttpStatusCode.OK)
                    {
                        dynamic cr = Newtonsoft.Json.JsonConvert.DeserializeObject(result);

                        // MISC:DirectoryName is lowercased and trimmed before it is compared with
                        // CommonConstants.DirAD; a match adds the new id through AddADUser.
                        if (body.ContainsKey("MISC:DirectoryName") && ((string)body["MISC:DirectoryName"])!.ToLower().Trim() == CommonConstants.DirAD)
                        {
                            HttpResponseMessage res = await _sSHelper.AddADUser(domain, cr.id.ToString());
                        }

                        var password = Convert.ToString(body.GetValue("password"));
                        // A password is set only when all of these hold: the body has a non-blank
                        // password, the configured IDP equals Constants.ADDomain, a non-blank key
                        // is configured, and the configured password-change value converts to
                        // false.
                        if (!string.IsNullOrWhiteSpace(password) &&
                            await ConfigManager.GetIdp() == Constants.ADDomain &&
                            !string.IsNullOrWhiteSpace(await ConfigManager.GetKey()))
                        {
                            if (!System.Convert.ToBoolean((await ConfigManager.GetPasswordChange())))
                                await _sSHelper.ChangePassword(domain, cr.id.ToString(), body.GetValue("password")!.ToString());
                        }
                        // Attributes missing from the body stay "" and are compared as "" against
                        // the created record in the userName block below.
                        bool writeback = false; string displayName = "", email = "", firstName = "", lastName = "";

                        if (body.ContainsKey("displayName") && body.GetValue("displayName") != null)
                            displayName = body.GetValue("displayName")!.ToString();
                        // Only the first email entry's value is taken as the user's email,
                        // whichever entry is marked primary.
                        if (body.ContainsKey("emails") && !string.IsNullOrWhiteSpace(body["emails"]!.ToString()))
                        {
                            var list = _userHelper.InnerListData(body["emails"]!.ToString()!);
                            if (list.Count() > 0)
                            {
                                email = list.FirstOrDefault()!.SelectToken("value")!.ToString();
                            }
                        }
                        if (body.ContainsKey("name") && !string.IsNullOrWhiteSpace(body["name"]!.ToString()))
                        {
                            // name is parsed again from its string form so givenName and
                            // familyName can be read dynamically; an absent part keeps its ""
                            // default.
                            var nameObject = (dynamic)JObject.Parse(body["name"]!.ToString());
                            if (nameObject.givenName != null)
                                firstName = nameObject.givenName;
                            if (nameObject != null && nameObject.familyName != null)
                                lastName = nameObject.familyName;
                        }
                        // A missing or blank externalId makes the new user's id serve as the
                        // external id. A non-blank externalId is deferred through writeback and is
                        // written only inside the userName block below.
                        if (body.ContainsKey("externalId"))
                        {
                            string extId = Convert.ToString(body.GetValue("externalId")!);
                            if (string.IsNullOrWhiteSpace(extId))
                            await _sSHelper.SetField(domain, cr.id.ToString(), "external id", cr.id.ToString());
                            else writeback = true;
                        }
                        else
                            await _sSHelper.SetField(domain, cr.id.ToString(), "external id", cr.id.ToString());

                        // The named-field writes happen only when the body has userName.
                        if (body.ContainsKey("userName"))
                        {
                            // Each field is written only when it differs from what the create call
                            // returned, so unchanged attributes cost no SetField call.
                            if (displayName != cr.displayName)
                                await _sSHelper.SetField(domain, cr.id.ToString(), "display name", displayName);
                            if (email != cr.emailAddress)
                                await _sSHelper.SetField(domain, cr.id.ToString(), "email", email);
                            if (firstName != cr.firstName)
                                await _sSHelper.SetField(domain, cr.id.ToString(), "First name", firstName);
                            if (lastName != cr.lastName)
                                await _sSHelper.SetField(domain, cr.id.ToString(), "Last name", lastName);
                            if (writeback)
                                await _sSHelper.SetField(domain, cr.id.ToString(), "external id", body["externalId"]!.ToString());
                        }

                        // The user is re-read so the response includes every SetField change; role
                        // changes made below come after this read.
                        HttpResponseMessage msgupdated = await _sSHelper.GetById(System.Convert.ToString(cr.id), domain);
                        var updatedresult = await msgupdated.Content.ReadAsStringAsync();
                        var addUser = Newtonsoft.Json.JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedresult);
                        // MISC:role is deserialized into Role objects whose value holds a role
                        // name. Any exception in this block, including a malformed role array, is
                        // only written to the console, and the method falls through to the plain
                        // 201 result.
                        if (body.ContainsKey("MISC:role"))
                        {
                            try
                            {
                                var listrole = (List<Role>)Newtonsoft.Json.JsonConvert.DeserializeObject(body["MISC:role"]!.ToString()!, typeof(List<Role>))!;
                                if (_userHelper.InnerListData(body["MISC:role"]!.ToString()!).Count() > 0)
                                {
                                    // Roles are reconciled against the mapped request record's
                                    // roles string. It is split on commas and compared trimmed and
                                    // case-insensitively. An existing role missing from the
                                    // request is deleted, and a present one is removed from
                                    // listrole so it is not assigned twice. For example, "Admin,
                                    // Auditor" with a request of [Auditor, Ops] deletes Admin and
                                    // leaves [Ops].
                                    if (user!.roles != "")
                                    {
                                        foreach (var records in user!.roles!.Split(','))
                                        {
                                            if (!listrole!.Any(x => records.Trim().ToLower() == x.value!.ToLower()))
                                            {
                                                Delete(domain, cr.id.ToString(), records);
                                            }
                                            else
                                            {
                                                listrole.RemoveAll(x => x.value!.ToLower() == records.Trim().ToLower());
                                            }
                                        }
                                    }
                                    // The remaining role names are assigned in a single call as a
                                    // comma-joined list, such as "Ops,Dev".
                                    if (listrole!.Count() > 0)
                                        Assign(domain, cr.id.ToString(), string.Join(",", listrole.Select(x => x.value)));
                                    // PostIdpEngine is called with the new id after the role
                                    // changes. The 201 body is still built from the record read
                                    // before those changes.
                                    _sSHelper.PostIdpEngine(domain, cr.id.ToString());
                                    return new CreatedResult("", _userHelper.ToScimResource(addUser, domain));
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex);
                            }
                        }
                        return new CreatedResult("", _userHelper.ToScimResource(addUser, domain));
                    }
                    // A 409 from the create call returns the first message of the remote errors
                    // array as a 409 SCIM error.
                    if (msg.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        dynamic errors = JsonConvert.DeserializeObject(result);
                        var message = errors.errors;
                        return new ConflictObjectResult(ScimErrorDetail.BadParams((string)message[0].message));
                    }
                    // Any other create failure maps through SSError to 400.
                    var ssError = await ConfigManager.SSError(msg);
                    return new BadRequestObjectResult(ssError);
                }
                // Every model-state error under every key is flattened into one list for a single
                // BadParams response.
                List<string> errorList = new List<string>();
                foreach (var item in ModelState)
                {
                    foreach (var error in item.Value.Errors)
                    {
                        errorList.Add(error.ErrorMessage);
                    }
                }
                return await Task.FromResult(new BadRequestObjectResult(ScimErrorDetail.BadParams(errorList)));
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-addUser-api", ex.ToString());
                return new BadRequestObjectResult(ex.InnerException);
            }
        }

        /// <summary>
        /// PUT user properties
        /// </summary>
        [HttpPut("{Id}")]
        public async Task<IActionResult> UpdateUser(string Id, JObject body)
        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                // The same domain derivation and single-primary-email check as AddUser run before
                // the user is read.
                if (string.IsNullOrWhiteSpace(domain))
                {
                    var userName = Convert.ToString(body.GetValue("userName"));
                    if (!string.IsNullOrWhiteSpace(userName) && userName.Contains('@'))
                    { domain = Domain(body, userName); }
                }
                int cnt = 0;
                if (body.ContainsKey("emails"))
                {
                    var emails = _userHelper.InnerListData(Convert.ToString(body["emails"]) ?? "").ToList();
                    if (emails.Count > 0)
                    {
                        foreach (JToken Token in emails)
                        {
                            if (Token.SelectToken("primary")!.ToString() == CommonConstants.True) { cnt++; }
                        }
                    }
                    if (cnt > 1) { return StatusCode((int)System.Net.HttpStatusCode.BadRequest, ScimErrorDetail.BadParams("primary can not be true for multiple email address")); }
                }
                if (ModelState.IsValid)
                {
                    // The current user decides the path: a locked user is refused, an enabled user
                    // gets a full replace, and a disabled user only accepts an active value that
                    // deletes or re-enables them.
                    HttpResponseMessage userMsg = await _sSHelper.GetById(Id, domain);
                    var userContent = await userMsg.Content.ReadAsStringAsync();
                    if (userContent != string.Empty && userMsg.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        dynamic userModel = JsonConvert.DeserializeObject(userContent);
                        if (userModel!.isLocked == true)
                        {
                            return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Please unlock the user using unlock option or try after 30 seconds."));
                        }
                        else if (userModel!.isEnabled == true)
                        {
                            //Need to fetech user roles for restoring back after new update
                            List<string> userRoles = new List<string>();
                            using HttpResponseMessage msg = await _httpClientHelper.GetUserRolesAPI(domain, Id);
                            string rolesContent = await msg.Content.ReadAsStringAsync();
                            // On a 200 the current role names are captured and then cleared with
                            // PutRemoveRole, so they can be written back after the replace. If the
                            // roles lookup is not 200, nothing is captured or cleared and
                            // userRoles stays empty.
                            if (msg.StatusCode is System.Net.HttpStatusCode.OK)
                            {
                                dynamic jsonData = JsonConvert.DeserializeObject(rolesContent);
                                foreach (var item in jsonData.records)
                                    userRoles.Add(item.roleName.ToString());
                                using HttpResponseMessage msgRemove = await _sSHelper.PutRemoveRole(domain, Id);
                            }


                            // The replace payload is built from the SCIM body in the same way as
                            // in AddUser.
                            var userJson = _userHelper.ToUserResource(body);
                            var user = Newtonsoft.Json.JsonConvert.DeserializeObject<SecretServerUserRecord>(userJson);
                            using HttpResponseMessage response = await _sSHelper.UpdateUser(domain, Id, user!);
                            string res = await response.Content.ReadAsStringAsync();
                            // On 200 or 201 the named fields are written one by one, and then the
                            // captured roles are restored.
                            if (response.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Created)
                            {
                                // Field writes need userName in the body. externalId falls back to
                                // the path Id when the body has none.
                                if (body.ContainsKey("userName"))
                                {
                                    if (body.ContainsKey("externalId"))
                                        await _sSHelper.SetField(domain, Id, "external id", body["externalId"]!.ToString());
                                    else
                                        await _sSHelper.SetField(domain, Id, "external id", Id.ToString());
                                    if (body.ContainsKey("displayName"))
                                        await _sSHelper.SetField(domain, Id, "display name", body["displayName"]!.ToString());
                                    // As in AddUser, only the first email entry's value is
                                    // written.
                                    if (body.ContainsKey("emails") && !string.IsNullOrWhiteSpace(body["emails"]!.ToString()))
                                    {
                                        var list = _userHelper.InnerListData(body["emails"]!.ToString()!);
                                        if (list.Count() > 0)
                                        {
                                            var email = list.FirstOrDefault()!.SelectToken("value")!.ToString();
                                            await _sSHelper.SetField(domain, Id, "email", email);
                                        }
                                    }
                                    if (body.ContainsKey("name") && !string.IsNullOrWhiteSpace(body["name"]!.ToString()))
                                    {
                                        var nameObject = (dynamic)JObject.Parse(body["name"]!.ToString());
                                        // givenName and familyName are written separately; either
                                        // one may be absent.
                                        if (nameObject.givenName != null)
                                            await _sSHelper.SetField(domain, Id, "First name", nameObject.givenName);
                                        if (nameObject != null && nameObject.familyName != null)
                                            await _sSHelper.SetField(domain, Id, "Last name", nameObject.familyName);

                                    }
                                }
                                // Each captured, non-blank role is restored. When the body names
                                // the directory CommonConstants.DirAD, roles listed in the
                                // comma-separated LocalAD setting are skipped; the setting is read
                                // from appsettings.json on each call. The saved role is trimmed
                                // and lowercased, while the setting's entries are compared as
                                // written, so a setting of "a,b" skips a saved role " A ".
                                foreach (string records in userRoles)
                                {

                                    if (!string.IsNullOrWhiteSpace(records))
                                    {
                                        if (body.ContainsKey("MISC:DirectoryName") && ((string)body["MISC:DirectoryName"])!.ToLower().Trim() == CommonConstants.DirAD)
                                        {
                                            IConfiguration _config = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
                                            string[] roles = _config.GetValue<string>(Constants.LocalAD)!.Split(',');
                                            if (!(roles.Contains(records.Trim().ToLower())))
                                                await _sSHelper.AssignUserRoles(domain, Id, records);
                                        }
                                        else
                                            await _sSHelper.AssignUserRoles(domain, Id, records);
                                    }
                                }
                                // The user is re-read so the response includes the field and role
                                // writes.
                                HttpResponseMessage msgupdated = await _sSHelper.GetById(Id, domain);
                                var updatedresult = await msgupdated.Content.ReadAsStringAsync();
                                var updatedUser = Newtonsoft.Json.JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedresult);
                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));

                            }
                            // When the replace fails, the captured roles are written back without
                            // the LocalAD filter, so the earlier PutRemoveRole does not leave the
                            // user without roles.
                            foreach (string records in userRoles)
                                if (!string.IsNullOrWhiteSpace(records))
                                    await _sSHelper.AssignUserRoles(domain, Id, records);
                            // A 409 returns the first remote error message. Other failure statuses
                            // leave this branch and reach the SSError result below, which is built
                            // from the original lookup reply.
                            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                            {
                                dynamic errors = JsonConvert.DeserializeObject(res);
                                var message = errors.errors;
                                return new ConflictObjectResult(ScimErrorDetail.BadParams((string)message[0].message));
                            }

                        }
                        else
                        {
                            // For a disabled user, an active value that lowercases to
                            // CommonConstants.False calls DeleteUser. Both this and the re-enable
                            // path below return the remote body text as is on 200.
                            if (body.ContainsKey("active") && (System.Convert.ToString(body.GetValue("active"))).ToLower() == CommonConstants.False)
                            {
                                using HttpResponseMessage resp = await _sSHelper.DeleteUser(domain, Id);
                                string responseBody = await resp.Content.ReadAsStringAsync();
                                if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    return new OkObjectResult(responseBody);
                                }
                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("Something went wrong while deluting the user."));
                            }
                            // An active value that lowercases to CommonConstants.True re-enables
                            // the user through ToggleUser, the same call PatchUser uses. Any other
                            // or missing active value is rejected after this.
                            if (body.ContainsKey("active") && (System.Convert.ToString(body.GetValue("active"))).ToLower() == CommonConstants.True)
                            {
                                using HttpResponseMessage resp = await _sSHelper.ToggleUser(domain, Id);
                                string responseBody = await resp.Content.ReadAsStringAsync();
                                if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    return new OkObjectResult(responseBody);
                                }
                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("Something went wrong while reactivating the user."));
                            }
                            return new BadRequestObjectResult(ScimErrorDetail.BadParams("Please pass a valid input under active property."));
                        }
                    }
                    // Reached when the initial lookup did not give a usable 200, and also when a
                    // replace of an enabled user failed without a conflict.
                    if (userMsg.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                    }
                    var ssError = await ConfigManager.SSError(userMsg);

                    return await Task.FromResult(new BadRequestObjectResult(ssError));
                }
                List<string> errorList = new List<string>();
                foreach (var item in ModelState)
                {
                    foreach (var error in item.Value.Errors)
                    {
                        errorList.Add(error.ErrorMessage);
                    }
                }
                return await Task.FromResult(new BadRequestObjectResult(ScimErrorDetail.BadParams(errorList)));
            }

            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-UserDetailsUpdate-set", ex.ToString());
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        /// <summary>
        /// PATCH user properties
        /// </summary>
        [HttpPatch("{Id}")]
        public async Task<IActionResult> PatchUser(string Id, JObject body)
        {
            // isMode tells the second pass to call PutWorkflow2 once before the first attribute
            // change. The first pass sets it when an operation value contains properties.
            bool isMode = false;
            HttpResponseMessage? result = null;
            JToken? activeJtoken = null;
            JArray? operations = null;
            string? activeValue = null, setCode = null;
            string[] valueList = Array.Empty<string>();
            // These are per-request counts of userName, active, itemCode and password across all
            // operations; more than one of any of them is rejected.
            int usernameCounter = 0, activecounter = 0, itemCodeCounter = 0, passwordCounter = 0;
            try
            {
                // Operations is cast to JArray, so a value that is not an array makes the cast
                // throw into the catch.
                if (body.ContainsKey("Operations"))
                    operations = (JArray?)(body.GetValue("Operations"));

                if (operations != null)
                {
                    foreach (JToken token in operations)
                    {
                        JToken? jvalue = null;
                        // When the operation's first property has the path "value", that property
                        // is used as the value; otherwise the operation's value member is used.
                        if (token.First!.Path == "value")
                            jvalue = token.First;
                        else
                            jvalue = token["value"];
                        if (jvalue != null)
                        {
                            // Only the first Boolean property in the value is inspected, and if it
                            // is false isMode is set. For example, {"active": false} sets isMode
                            // here.
                            foreach (JProperty jToken in jvalue)
                            {
                                if (jToken.Value.Type == JTokenType.Boolean)
                                {
                                    if (!System.Convert.ToBoolean(jToken.Value))
                                        isMode = true;
                                    break;
                                }
                            }
                            // Every property in the value is counted by name and also sets isMode.
                            // For example, two operations that each carry password give
                            // passwordCounter = 2, and the request is rejected below.
                            foreach (JToken jToken in jvalue)
                            {
                                if (jToken.Type == JTokenType.Property)
                                {
                                    dynamic attribute = new ExpandoObject();
                                    attribute.Path = ((JProperty)jToken).Name;
                                    attribute.Type = token.SelectToken("op");

                                    if (attribute.Path == "userName")
                                        usernameCounter++;
                                    if (attribute.Path == "active")
                                        activecounter++;
                                    if (attribute.Path == "itemCode")
                                        itemCodeCounter++;
                                    if (attribute.Path == "password")
                                        passwordCounter++;
                                    isMode = true;
                                }
                            }
                        }
                    }

                    if (usernameCounter > 1)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.BadParams("You cannot pass multiple user names."));
                    }
                    if (activecounter > 1)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.BadParams("You cannot pass multiple active parameters."));
                    }
                    if (itemCodeCounter > 1)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.BadParams("You cannot pass multiple itemCode parameters."));
                    }
                    if (passwordCounter > 1)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.BadParams("You cannot pass multiple password parameters."));
                    }

                    // Allowed active values come from the comma-separated activeAllowedValues
                    // setting, read from appsettings.json on each request. Its first entry is also
                    // the value that deletes an enabled user further down.
                    IConfiguration _config = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
                    valueList = _config.GetValue<string>(Constants.activeAllowedValues)!.Split(',');

                    // All operations are scanned, and a later operation's active or itemCode
                    // overwrites an earlier one, so activeValue and setCode hold the last
                    // occurrence. Each operation needs a value member here.
                    for (int i = 0; i < operations.Count; i++)
                    {
                        activeJtoken = operations[i].SelectToken("value")!.SelectToken("active");
                        if (activeJtoken != null)
                            activeValue = activeJtoken.ToString();
                        if (operations[i].SelectToken("value")!.SelectToken("itemCode") != null)
                            setCode = operations[i].SelectToken("value")!.SelectToken("itemCode")!.ToString();
                    }
                    if (activeValue != null)
                    {
                        // activeValue is trimmed and lowercased before the membership test, while
                        // the setting's entries are compared as written, so they must be lowercase
                        // to match.
                        if (valueList.Contains(activeValue.Trim().ToLower()) == false)
                        {
                            return new BadRequestObjectResult(ScimErrorDetail.BadParams("Invalid value - " + activeValue + ". Please pass a valid value under active property."));
                        }
                    }
                }
                else
                {
                    return new BadRequestObjectResult(ScimErrorDetail.BadParams("Operations parameter is missing, please pass a valid input."));
                }
               
                // All validation above runs without remote calls; only now is the user looked up.
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                HttpResponseMessage msg = await _sSHelper.GetById(Id, domain);
                var content = await msg.Content.ReadAsStringAsync();
                if (content != string.Empty && msg.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    dynamic userModel = JsonConvert.DeserializeObject(content);
                    // A locked user is refused whatever the operations are.
                    if (userModel!.isLocked == true)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Manage the user using unlock option or try after 30 secs."));
                    }

                    else if (userModel!.isEnabled == false)
                    {
                        if (body.ContainsKey("Operations"))
                        {
                            if (operations != null)
                            {
                                if (activeValue?.ToLower() == CommonConstants.True)
                                {
                                    result = await _sSHelper.ToggleUser(domain, Id);
                                    string responseBody = await result.Content.ReadAsStringAsync();
                                    if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                    {
                                        return new OkObjectResult(responseBody);
                                    }
                                    return new BadRequestObjectResult(ScimErrorDetail.BadParams("Something went wrong while reactivating the user."));
                                }
                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("User is already disabled, please pass a valid input under active property."));
                            }
                        }
                        else
                            return new BadRequestObjectResult(ScimErrorDetail.BadParams("Something went wrong while patching the user."));
                    }
                    else
                    {
                        if (body.ContainsKey("Operations"))
                        {
                            // For an enabled user, an active value equal to the first allowed
                            // value deletes the user and ends the request. Other active values
                            // fall through to the attribute handling.
                            if (activeValue?.ToLower() == valueList.First())
                            {
                                result = await _sSHelper.DeleteUser(domain, Id);
                                string responseBody = await result.Content.ReadAsStringAsync();
                                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    return new OkObjectResult(responseBody);
                                }
                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("Something went wrong while deluting the user."));
                            }
                        }
                    }
                    // The second pass applies attribute changes. The first property whose branch
                    // returns ends the request, so later changes in the same request are not
                    // applied. Properties without a branch, such as active, which was handled
                    // above, let the loop move on.
                    if (operations != null)
                    {
                        foreach (JToken token in operations)
                        {
                            JToken? jvalue = token["value"];
                            if (jvalue != null)
                            {
                                foreach (JToken jToken in jvalue)
                                {
                                    if (jToken.Type == JTokenType.Property)
                                    {
                                        dynamic attribute = new ExpandoObject();
                                        attribute.Path = ((JProperty)jToken).Name;
                                        attribute.Type = token.SelectToken("op");


                                        // PutWorkflow2 runs before the first change. A 200 clears
                                        // isMode so it does not run again, a 404 ends with
                                        // UserNotExist, and any other status ends with a BadParams
                                        // error before the attribute is touched.
                                        if (isMode == true)
                                        {
                                            result = await _sSHelper.PutWorkflow2(domain, Id);
                                            var stringData = await result.Content.ReadAsStringAsync();
                                            if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                                isMode = false;
                                            if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                                                return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                                            if (result.StatusCode != System.Net.HttpStatusCode.OK)
                                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("Mode cannot be consumed by ss application. Please try again later."));
                                        }                                     

                                        //Logic for "displayName" attribute
                                        if (attribute.Path == "displayName")
                                        {
                                            NameValueCollection fieldValue = new NameValueCollection();
                                            // displayName is sent through UpdateFieldValue as
                                            // itemValue. On success the remote body is returned
                                            // rather than a SCIM resource.
                                            fieldValue["itemValue"] = token["value"]!["displayName"]!.ToString();
                                            var resp = await _sSHelper.UpdateFieldValue(domain, Id, "display name", fieldValue);
                                            string responseBody = await resp.Content.ReadAsStringAsync();

                                            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                return new OkObjectResult(responseBody);
                                            }

                                            return new BadRequestObjectResult(responseBody);
                                        }

                                        //Logic for "name" attribute
                                        if (attribute.Path == "name")
                                        {
                                            // The name object is split by InnerListData. Entries
                                            // with path givenName or familyName update the first
                                            // name and last name fields, stopping at the first
                                            // non-200. An empty list makes this branch return
                                            // nothing, and the loop continues.
                                            var nameTokens = _userHelper.InnerListData(Convert.ToString(token.SelectToken("value.name"))!).ToList();
                                            if (nameTokens.Count() > 0)
                                            {
                                                foreach (JToken Token in nameTokens)
                                                {
                                                    if (Token.Path == "givenName")
                                                    {
                                                        NameValueCollection fieldValue = new NameValueCollection();
                                                        fieldValue["itemValue"] = token["value"]!["name"]!["givenName"]!.ToString();
                                                        var resp = await _sSHelper.UpdateFieldValue(domain, Id, "first name", fieldValue);
                                                        string responseBody = await resp.Content.ReadAsStringAsync();

                                                        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                                                            return new BadRequestObjectResult(responseBody);
                                                    }
                                                    if (Token.Path == "familyName")
                                                    {
                                                        NameValueCollection fieldValue = new NameValueCollection();
                                                        fieldValue["itemValue"] = token["value"]!["name"]!["familyName"]!.ToString();
                                                        var resp = await _sSHelper.UpdateFieldValue(domain, Id, "last name", fieldValue);
                                                        string responseBody = await resp.Content.ReadAsStringAsync();

                                                        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                                                            return new BadRequestObjectResult(responseBody);
                                                    }
                                                }
                                                // Once the name parts are written, the user is
                                                // re-read and returned as a SCIM resource.
                                                HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);
                                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                            }
                                        }

                                        //Logic for "userName" attribute
                                        if (attribute.Path == "userName")
                                        {
                                            // A userName change is applied through PutName on a
                                            // record started from GetSample1, and the userName
                                            // text itself is not read. The operation needs
                                            // value.name.givenName and value.name.familyName, and
                                            // displayName becomes "given family", so "Ada" and
                                            // "Lovelace" give "Ada Lovelace".
                                            var userRecord = SecretServerUserRecord.GetSample1();
                                            userRecord.firstName = token["value"]!["name"]!["givenName"]!.ToString();
                                            userRecord.lastName = token["value"]!["name"]!["familyName"]!.ToString();
                                            userRecord.displayName = userRecord.firstName! + " " + userRecord.lastName;
                                            result = await _sSHelper.PutName(domain, Id, userRecord);
                                            string responseBody = await result.Content.ReadAsStringAsync();

                                            if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);
                                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                            }
                                            return new BadRequestObjectResult(responseBody);
                                        }                                      


                                        //Logic for "emails" attribute
                                        if (attribute.Path == "emails")
                                        {
                                            // Only the first emails entry is read. The change is
                                            // allowed only when its primary compares equal to
                                            // "False", and then that entry's value becomes the
                                            // email field; a primary entry gets the message below.
                                            var firstEmail = (dynamic)JObject.Parse(((JProperty)jToken).Value.First!.ToString());
                                            if (firstEmail.primary == "False")
                                            {
                                                NameValueCollection fieldValue = new NameValueCollection();
                                                fieldValue["itemValue"] = token["value"]!["emails"][0]["value"]!.ToString();
                                                var resp = await _sSHelper.UpdateFieldValue(domain, Id, "email", fieldValue);
                                                string responseBody = await resp.Content.ReadAsStringAsync();

                                                if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                                {
                                                    HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                    var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                    var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);

                                                    return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                                }
                                                return new BadRequestObjectResult(responseBody);
                                            }
                                            return new BadRequestObjectResult(ScimErrorDetail.BadParams("You cannot pass primary as TRUE for email address, because it will override the Outlook email address."));
                                        }

                                        //Logic for "externalId" attribute
                                        if (attribute.Path == "externalId")
                                        {
                                            // externalId is written with SetField. On 200 the
                                            // fresh user is returned; otherwise the remote body
                                            // comes back as 400.
                                            var resp = await _sSHelper.SetField(domain, Id, "external id", token["value"]!["externalId"]!.ToString()!);
                                            string responseBody = await resp.Content.ReadAsStringAsync();

                                            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);
                                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                            }
                                            return new BadRequestObjectResult(responseBody);

                                        }

                                        //Logic for "MISC:role:role" attribute
                                        if (attribute.Path == "MISC:role")
                                        {
                                            if (operations != null)
                                            {
                                                // The role patch supports only a reset of the user's
                                                // roles. The roles array is taken from the
                                                // operations, and each mismatch in input shape is
                                                // answered with its own BadParams message.
                                                if (operations.SelectToken("value")!.SelectToken("MISC:role") != null)
                                                {
                                                    var roles = operations.SelectToken("value.MISC:role")!;
                                                    if (_userHelper.InnerListData(Convert.ToString(operations.SelectToken("value.MISC:role"))!).Count() > 0)
                                                    {                                                        
                                                        // The earlier lookup reply is read again into a
                                                        // typed record to get its comma-separated roles
                                                        // string; a user with no roles is refused below.
                                                        var userContent = await msg.Content.ReadAsStringAsync();
                                                        var userRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(userContent);
                                                        string? userRole = userRecord!.roles!.Trim();
                                                        if (!string.IsNullOrWhiteSpace(userRole))
                                                        {
                                                            var list = roles.First!.ToList();                                                            
                                                            // isMultiValues marks a first role entry with more
                                                            // than one child; such an entry is refused when it
                                                            // is combined with a reset request.
                                                            bool isMultiValues = false;
                                                            if (roles.First!.Children().Count() > 1)
                                                                isMultiValues = true;

                                                            if (roles.First!.SelectToken("value")!.ToString() != String.Empty)
                                                            { 
                                                                foreach (JToken Token in list)
                                                                {
                                                                    if (Token.Path == "value")
                                                                    {                                                                        
                                                                        // A child named value whose first child is empty
                                                                        // triggers PutResetRole. The record passed to
                                                                        // ToScimResource on 200 is the one read before the
                                                                        // reset.
                                                                        if (Token.Children().First()!.ToString() == String.Empty)
                                                                        {
                                                                            if (isMultiValues)
                                                                            {
                                                                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("You cannt pass % and other roles together, Please correct the input and try again."));
                                                                            }                                                                          
                                                                            result = await _sSHelper.PutResetRole(domain, Id);
                                                                            var stringData = await result.Content.ReadAsStringAsync();
                                                                            if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                                                            {
                                                                                return new OkObjectResult(_userHelper.ToScimResource(userRecord, domain));
                                                                            }
                                                                            return new BadRequestObjectResult(ScimErrorDetail.BadParams("There was some error while reseting the user roles. Please try again."));
                                                                        }
                                                                    }
                                                                }
                                                                return new BadRequestObjectResult(ScimErrorDetail.BadParams("Incorrect input under role attribute."));                                                                
                                                            }
                                                            return new BadRequestObjectResult(ScimErrorDetail.BadParams("Incorrect input under role attribute."));
                                                        }
                                                        return new BadRequestObjectResult(ScimErrorDetail.BadParams("CSV type roles are not assigned to this user, Please create roles in user account under user->roles->create new to patch."));
                                                    }
                                                    return new BadRequestObjectResult(ScimErrorDetail.BadParams("No roles provided to patch, please pass the role name to patch."));
                                                }
                                            }
                                        }

                                        //Logic for "MISC:DirectoryName" attribute
                                        if (attribute.Path == "MISC:DirectoryName")
                                        {
                                            // The directory name is written to the "member of
                                            // active directory" field through SetField.
                                            var resp = await _sSHelper.SetField(domain, Id, "member of active directory", token["value"]!["MISC:DirectoryName"]!.ToString()!);
                                            string responseBody = await resp.Content.ReadAsStringAsync();

                                            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);
                                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                            }
                                            return new BadRequestObjectResult(responseBody);
                                        }

                                        //Logic for "itemCode" attribute
                                        if (attribute.Path == "itemCode")
                                        {
                                            var resp = await _sSHelper.GetByIdForPatch(Id, domain);
                                            var userContent = await resp.Content.ReadAsStringAsync();
                                            // The record from GetByIdForPatch is marked active and
                                            // enabled. Its reset, self-reset, no-password and
                                            // expired flags and its expiry date are cleared,
                                            // activationCode is set to setCode (the last itemCode
                                            // seen during validation), and sendActivationCode is
                                            // turned off before PostGenerateCode.
                                            var userRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(userContent);
                                            userRecord!.isActive = true;
                                            userRecord!.isEnabled = true;
                                            userRecord!.isPasswordResetNeeded = false;
                                            userRecord!.isSelfResetEnabled = false;
                                            userRecord!.isNoPasswordConfigured = false;
                                            userRecord!.isExpired = false;
                                            userRecord!.accountExpireDate = null;
                                            userRecord!.activationCode = setCode;
                                            userRecord!.sendActivationCode = false;
                                            result = await _sSHelper.PostGenerateCode(domain, Id, userRecord);
                                            string responseBody = await result.Content.ReadAsStringAsync();

                                            if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);
                                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                            }
                                            return new BadRequestObjectResult(responseBody);
                                        }

                                        //Logic for "password" attribute
                                        if (attribute.Path == "password")
                                        {
                                            // The new password is sent through ChangePassword. On
                                            // 200 the re-read user is returned; otherwise the
                                            // remote body comes back as 400.
                                            result = await _sSHelper.ChangePassword(domain, Id, token["value"]!["password"]!.ToString());
                                            string responseBody = await result.Content.ReadAsStringAsync();

                                            if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                            {
                                                HttpResponseMessage updatedMsg = await _sSHelper.GetById(Id, domain);
                                                var updatedContent = await updatedMsg.Content.ReadAsStringAsync();
                                                var updatedUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(updatedContent);
                                                return new OkObjectResult(_userHelper.ToScimResource(updatedUser!, domain));
                                            }
                                            return new BadRequestObjectResult(responseBody);
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                    }
                    else
                        return new BadRequestObjectResult(ScimErrorDetail.BadParams("Something went wrong while patching the user."));
                }
                // This is also reached when a 200 lookup finished the attribute pass without any
                // branch returning; that path ends in SSError built from the successful lookup.
                if (msg.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                }

                var ssError = await ConfigManager.SSError(msg);
                return await Task.FromResult(new BadRequestObjectResult(ssError));
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-API-Patch", ex.ToString());
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        /// <summary>
        /// Deletes through DeleteUser with the header domain and no prior lookup. A 200 returns the
        /// remote body text, and any other status returns a fixed BadParams message.
        /// </summary>
        [HttpDelete("{Id}")]
        public async Task<IActionResult> DeleteUser(string Id)
        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                HttpResponseMessage result = await _sSHelper.DeleteUser(domain, Id);
                string responseBody = await result.Content.ReadAsStringAsync();

                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return new OkObjectResult(responseBody);
                }

                return new BadRequestObjectResult(ScimErrorDetail.BadParams("There was some error while deleting the user,please try again later."));
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-Delete-API", ex.ToString());
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        #region roles management
        /// <summary>
        /// Replaces a user's roles with the ones in the body, whose role JSON comes from
        /// RolesExternalId(body). Current roles not listed are deleted one by one, listed ones are
        /// kept and dropped from the pending list, and the rest are assigned in one comma-joined
        /// call. For example, current "Admin,Auditor" with a request of [auditor, Ops] deletes
        /// Admin and assigns "Ops".
        /// </summary>
        [HttpPut("Groups/{Id}")]
        public async Task<IActionResult> Addrole(string Id, JObject body)

        {
            try
            {
                string domain = HttpContext.Request.Headers["Domain"] == StringValues.Empty ? "" : HttpContext.Request.Headers["Domain"];
                HttpResponseMessage msg = await _sSHelper.GetById(Id, domain);
                var content = await msg.Content.ReadAsStringAsync();

                // A locked user is refused and a 404 is reported, but any other failed lookup is
                // not returned here and the code goes on to the role step.
                if (content != string.Empty && msg.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    dynamic userModel = JsonConvert.DeserializeObject(content);
                    if (userModel!.isLocked == true)
                    {
                        return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Please unlock the user using unlock option or try after 30 seconds."));
                    }
                }
                if (msg.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new NotFoundObjectResult(ScimErrorDetail.UserNotExist("User not found"));
                }

                var listrole = (List<Role>)JsonConvert.DeserializeObject(RolesExternalId(body), typeof(List<Role>))!;
                // An empty role list skips every remote role change and still returns Ok(true).
                if (listrole.Any())
                {
                    using HttpResponseMessage msgs = await _sSHelper.GetById(Id, domain);
                    var contents = await msgs.Content.ReadAsStringAsync();

                    // The user is read a second time for the current roles string. If that read
                    // fails, no roles change and Ok(true) is still returned.
                    if (contents != string.Empty && msgs.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        dynamic userModel = JsonConvert.DeserializeObject(contents);
                        if (userModel!.isLocked == true)
                        {
                            return new BadRequestObjectResult(ScimErrorDetail.UserLock("User is locked. Please unlock the user using unlock option or try after 30 seconds."));
                        }
                        else
                        {

                            // A null roles value skips the deletions, so every requested role is
                            // assigned.
                            if (userModel.roles != null)
                            {
                                foreach (var records in ((string)userModel.roles).Split(','))
                                {
                                    // The existing name is trimmed and both sides are lowercased,
                                    // so " Admin" matches "admin".
                                    if (!listrole.Any(x => records.Trim().ToLower() == x.value!.ToLower()))
                                    {
                                        Delete(domain, Id, records);
                                    }
                                    else
                                    {
                                        listrole.RemoveAll(x => x.value!.ToLower() == records.Trim().ToLower());
                                    }
                                }
                            }
                            if (listrole.Count() > 0)
                                Assign(domain, Id, string.Join(",", listrole.Select(x => x.value)));
                            return new OkObjectResult(true);
                        }
                    }
                }

                return new OkObjectResult(true);
            }
            catch (Exception ex)
            {
                GC.Collect();
                LoggingHelper logging = new LoggingHelper();
                logging.Exception("SS-Addgroup-update-set", ex.ToString());
                return new BadRequestObjectResult(ex.ToString());
            }
        }

        #endregion
    }
}
