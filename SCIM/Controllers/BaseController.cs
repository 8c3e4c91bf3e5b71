/*
 * Serves as the shared base for the SCIM controllers. It finds the caller's upstream endpoint from
 * the SSBaseUrl claim, builds SCIM error results, checks that referenced users, groups, containers
 * and privileged data exist upstream, and loads DataSet tables into an in-memory SQLite database.
 * Most error helpers first write to LogManager and then return an ObjectResult that wraps a
 * ScimError. The existence checks parse an id with UniqueResource and fetch the matching upstream
 * record through HTTPClientHelper. They return either the parsed resource or an error
 * IActionResult as object, so callers must type-test the result. A derived controller must open
 * sqlite_conn before InsertDataIntoSqliteTable, and the SQL and report error helpers close that
 * connection on their way out.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using scim;
using SCIM.ErrorHandling;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Querying;
using SCIMConnector.Models.Patch;
using SecretServer.Model;
using System.Security.Claims;

namespace SCIM.Controllers
{
    /// <summary>
    /// Derived controllers inherit these helpers. Every helper method is marked NonAction, so MVC
    /// routing never exposes it as an endpoint.
    /// </summary>
    public class BaseController : ControllerBase
    {
        /// <summary>
        /// Connection used by InsertDataIntoSqliteTable. It is null until a derived controller
        /// assigns and opens one, and the null-conditional Close calls in the error helpers handle
        /// that case.
        /// </summary>
        public SQLiteConnection sqlite_conn = null;
        public bool IsUnsupportedChangeRequest { get; set; }
        /// <summary>
        /// Holds the result of SCIMBase. Each call overwrites it, so it only keeps the most recent
        /// request's value.
        /// </summary>
        string baseUrl;
        /// <summary>
        /// Top-level attribute names that IgnoreFields matches exactly and case-sensitively.
        /// FindField supplies the name to test; for example, "name.givenName" gives "name", which
        /// is in this list.
        /// </summary>
        public string[] Fields = new string[] { "externalId", "name", "nickName", "profileUrl", "addresses", "phoneNumbers", "ims", "photos", "userType", "title", "preferredLanguage", "locale", "timezone", "password", "x509Certificates", "meta" };
        /// <summary>
        /// Lowercase op values that CheckPatchError accepts. The incoming op is lowercased before
        /// the lookup, so "Replace" passes.
        /// </summary>
        public string[] OperationTypes = new string[] { "add", "replace", "remove" };
        // Container and Privileged Data permissions
        public readonly string[] containerPermissions = new string[] { "Owner", "Edit", "View", "Add Secret" };
        /// <summary>
        /// Same as the container list except that List replaces Add Secret.
        /// </summary>
        public readonly string[] privilegedDataPermissions = new string[] { "Owner", "Edit", "View", "List" };
        private readonly ConfigManager _configManager;
        private readonly HTTPClientHelper _httpClientHelper;
        private readonly SecretServerManager _ssManager;

        /// <summary>
        /// All three services are injected. The single HTTP helper carries every upstream call made
        /// below.
        /// </summary>
        public BaseController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager)
        {
            _configManager = configManager;
            _httpClientHelper = httpClientHelper;
            _ssManager = ssManager;
        }

        [NonAction]
        public async Task<string> SSBaseUrl()
        {
            // The SSBaseUrl claim selects the configured endpoint. The comparison ignores case
            // through ToUpperInvariant, and the stored BaseURI, not the claim text, goes into the
            // result.
            var c = this.User.Identity as ClaimsIdentity;
            var ssBaseUrl = c.FindFirst("SSBaseUrl").Value;
            var ssEndpoint = (await _configManager.GetSSEndpoints()).Find(x => x.BaseURI.ToUpperInvariant() == ssBaseUrl.ToUpperInvariant());

            // The result is GetMethod's text and BaseURI joined directly. No separator is inserted
            // between them.
            return await ConfigManager.GetMethod() + ssEndpoint.BaseURI;
        }

        [NonAction]
        public async Task<string> PlatformBaseUrl()
        {
            var c = this.User.Identity as ClaimsIdentity;
            var ssBaseUrl = c.FindFirst("SSBaseUrl").Value;
            var ssEndpoint = (await _configManager.GetSSEndpoints()).Find(x => x.BaseURI.ToUpperInvariant() == ssBaseUrl.ToUpperInvariant());

            // Uses the same endpoint lookup as SSBaseUrl but returns PlatformURL. When that is
            // null or empty, the result is an empty string rather than a bare GetMethod prefix.
            return !string.IsNullOrEmpty(ssEndpoint.PlatformURL) ? await ConfigManager.GetMethod() + ssEndpoint.PlatformURL : "";
        }

        [NonAction]
        public async Task<Subscriber> GetCurrentSubscriber()
        {
            Subscriber result = null;

            // Only callers in the Application role map to a subscriber. Any other caller gets
            // null, which SetPermission treats as having no permission mappings.
            if (User.IsInRole("Application"))
            {
                var identity = User.Identity as ClaimsIdentity;
                // Subscribers are fetched for the caller's endpoint and cast to List<Subscriber>
                // so that List.Find can be used.
                var subscribers = (List<Subscriber>)await _ssManager.GetSubscribers(identity.FindFirst("SSBaseUrl").Value);
                // The UserID claim is parsed as the subscriber's integer id. Find returns null
                // when no subscriber has that id.
                var ssSecretId = Convert.ToInt32(identity.FindFirst("UserID").Value);

                result = subscribers.Find(i => i.Id == ssSecretId);
            }

            return result;
        }

        [NonAction]
        public virtual IActionResult BULKErrorResponsePayload()
        {
            // Uses 413 for both the body status and the HTTP status. Like the other bulk helper
            // and InvalidPath, it writes nothing to LogManager.
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.RequestEntityTooLarge, null, ScimErrorDetail.BulkMaxPayloadSize())))) { StatusCode = (int)HttpStatusCode.RequestEntityTooLarge };
        }

        [NonAction]
        public virtual IActionResult BULKErrorResponseOperation()
        {
            // Puts the configured BULK_MAX_OPERATIONS value into the detail text, so the client
            // sees the limit it exceeded.
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.RequestEntityTooLarge, null, ScimErrorDetail.BulkMaxOperation(_configManager.BULK_MAX_OPERATIONS))))) { StatusCode = (int)HttpStatusCode.RequestEntityTooLarge };
        }

        /// <summary>
        /// Recomputed on every read, because SCIMBase rebuilds the URL from the current request.
        /// </summary>
        public string SCIMBaseUrl { get { return SCIMBase(); } }

        [NonAction]
        public string SCIMBase() //get the base of protocol, host and app name.
        {
            // Local and remote requests take separate branches. In both, a missing or default port
            // gives a URL ending in APP_NAME. A non-default port gives only scheme, host and port,
            // with no APP_NAME.
            if (HttpContextHelper.IsLocal(HttpContextHelper.Current.Request))
            {
                if (!HttpContextHelper.Current.Request.Host.Port.HasValue || HttpContextHelper.Current.Request.Host.Port.Value == 443 || HttpContextHelper.Current.Request.Host.Port.Value == 80)
                {
                    // Scheme-less fallback that survives only when Url is null. For example, host
                    // h gives "h/APP_NAME/".
                    baseUrl = HttpContextHelper.Current.Request.Host.Host + "/" + ScimConstants.SS_URL.APP_NAME + "/";
                    if (this.Url != null)
                    {
                        // Takes the scheme and server from the request's display URL through
                        // Uri.GetComponents, replacing the scheme-less fallback.
                        baseUrl = new Uri(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Url.ActionContext.HttpContext.Request)).GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + "/" + ScimConstants.SS_URL.APP_NAME + "/";
                    }
                }
                else
                {
                    baseUrl = HttpContextHelper.Current.Request.Scheme + "://" + HttpContextHelper.Current.Request.Host.Host + ":" + HttpContextHelper.Current.Request.Host.Port.Value.ToString() + "/";
                }

            }
            else
            {
                // Remote requests use fixed scheme strings chosen by IsHttps, not Request.Scheme.
                if (HttpContextHelper.Current.Request.IsHttps)
                {

                    // For HTTPS only 443 counts as the default port, so an HTTPS request on port
                    // 80 takes the explicit-port branch.
                    if (!HttpContextHelper.Current.Request.Host.Port.HasValue || HttpContextHelper.Current.Request.Host.Port.Value == 443)
                    {
                        baseUrl = "https://" + HttpContextHelper.Current.Request.Host.Host + "/" + ScimConstants.SS_URL.APP_NAME + "/";
                    }
                    else
                    {
                        baseUrl = "https://" + HttpContextHelper.Current.Request.Host.Host + ":" + HttpContextHelper.Current.Request.Host.Port.Value.ToString() + "/";
                    }

                }
                else
                {
                    // For plain HTTP only port 80 counts as the default port.
                    if (!HttpContextHelper.Current.Request.Host.Port.HasValue || HttpContextHelper.Current.Request.Host.Port.Value == 80)
                    {
                        baseUrl = "http://" + HttpContextHelper.Current.Request.Host.Host + "/" + ScimConstants.SS_URL.APP_NAME + "/";
                    }
                    else
                    {
                        baseUrl = "http://" + HttpContextHelper.Current.Request.Host.Host + ":" + HttpContextHelper.Current.Request.Host.Port.Value.ToString() + "/";
                    }
                }
            }
            return baseUrl;

        }

        [NonAction]
        public virtual async Task<IActionResult> SSErrorResponse(HttpResponseMessage response)
        {
            // A null body is handled like an empty one, which leaves the "Empty Response" message
            // in place.
            string resStr = response.Content != null ? await response.Content.ReadAsStringAsync() : "";

            var message = "Empty Response";
            if (!string.IsNullOrEmpty(resStr))
            {
                // Message is preferred over ErrorCode. Any ModelState is appended as JSON, for
                // example "<message> ModelState: {...}".
                var err = JsonConvert.DeserializeObject<SecretServerErrorResponse>(resStr);
                message = err.Message ?? err.ErrorCode;
                if (err.ModelState != null)
                {
                    message += string.Format(" ModelState: {0}", JsonConvert.SerializeObject(err.ModelState));
                }
            }
            // When a body exists, the raw body is logged instead of the parsed message, so the log
            // keeps fields that the parsing drops.
            await LogManager.Add(string.IsNullOrEmpty(resStr) ? message : resStr, response.StatusCode);
            // A 503 gets the fixed unavailable detail instead of the upstream text. Every other
            // status echoes the parsed message, and the upstream status code is passed through.
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(response.StatusCode, null, response.StatusCode == HttpStatusCode.ServiceUnavailable ? ScimErrorDetail.SSServiceUnAvailable() : message)))) { StatusCode = (int)response.StatusCode };
        }

        [NonAction]
        public virtual async Task<IActionResult> SQLiteErrorResponse(string message = "")
        {
            // Closes the shared connection before responding. With the :memory: data source from
            // GetConnectionString, closing it discards the loaded tables.
            this.sqlite_conn?.Close();
            await LogManager.Add(ScimErrorDetail.SqlError() + " " + message, HttpStatusCode.BadRequest);
            // The logged text and the returned detail are the same: the SQL error detail, a space,
            // then the caller's message.
            return new BadRequestObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.BadRequest, null, ScimErrorDetail.SqlError() + " " + message))));
        }

        [NonAction]
        public virtual async Task<IActionResult> SSRawError(HttpResponseMessage httpResponse)
        {
            string message = string.Empty;
            try
            {
                // The body is first parsed as a single error object. If that throws, the body is
                // read again and parsed as an array, and the first entry's message is used. An
                // empty array leaves the message empty.
                var ssError = JsonConvert.DeserializeObject<SSErrorType>(httpResponse.Content.ReadAsStringAsync().Result);
                message = ssError.Message;
            }
            catch (Exception)
            {
                var ssErrors = JsonConvert.DeserializeObject<List<SSErrorType>>(httpResponse.Content.ReadAsStringAsync().Result);
                if (ssErrors.Count > 0)
                    message = ssErrors[0].Message;
            }
            await LogManager.Add(message, httpResponse.StatusCode);
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(httpResponse.StatusCode, null, message)))) { StatusCode = (int)httpResponse.StatusCode };

        }
        [NonAction]
        public virtual async Task<IActionResult> AccessDenied()
        {
            // The client receives 403 Forbidden, while the LogManager entry carries BadRequest, as
            // in the other logging helpers here.
            await LogManager.Add(ScimErrorDetail.SCIMUnauthorized(), HttpStatusCode.BadRequest);
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.Forbidden, null, ScimErrorDetail.SCIMUnauthorized())))) { StatusCode = (int)HttpStatusCode.Forbidden };
        }
        [NonAction]
        public virtual async Task<IActionResult> ResourceNotFound(string Id, string message = "")
        {
            // Returns 404 with the id in the detail and the optional message after a space. The
            // existence checks below use it for ids that fail to parse or name the wrong resource
            // type.
            await LogManager.Add(ScimErrorDetail.NotFound(Id) + " " + message, HttpStatusCode.BadRequest);
            return new NotFoundObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.NotFound, null, ScimErrorDetail.NotFound(Id) + " " + message))));
        }
        [NonAction]
        public virtual async Task<IActionResult> AttributeDisable(string Id)
        {
            // A disabled user or group is reported as 404, so to the client it looks the same as a
            // missing resource.
            await LogManager.Add(ScimErrorDetail.AttributeDisable(Id), HttpStatusCode.BadRequest);
            return new NotFoundObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.NotFound, null, ScimErrorDetail.AttributeDisable(Id)))));
        }
        [NonAction]
        public virtual async Task<IActionResult> ObjectNotNull(string objectName)
        {
            // CheckPatchError uses this when the Operations list is missing or empty.
            await LogManager.Add(ScimErrorDetail.ObjectNotNull(objectName), HttpStatusCode.BadRequest);
            return new BadRequestObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.BadRequest, null, ScimErrorDetail.ObjectNotNull(objectName)))));
        }
        [NonAction]
        public virtual async Task<IActionResult> SSUnKnownError(HttpResponseMessage response)
        {
            await LogManager.Add(ScimErrorDetail.SSUnKnownError(), HttpStatusCode.BadRequest);

            // Only the Message field of the upstream body is used, and the upstream status code is
            // passed through unchanged.
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(response.StatusCode, null, JsonConvert.DeserializeObject<SecretServerErrorResponse>(await response.Content.ReadAsStringAsync()).Message)))) { StatusCode = (int)response.StatusCode };
        }
        [NonAction]
        public virtual async Task<IActionResult> SSUnKnownReportError(string message = "")
        {
            // Closes the SQLite connection like SQLiteErrorResponse. The response is always 500,
            // and the ScimError is returned without the RemoveEmptyChildren pass.
            this.sqlite_conn?.Close();
            await LogManager.Add(ScimErrorDetail.SSUnKnownReportError() + " " + message, HttpStatusCode.BadRequest);
            return new ObjectResult(new ScimError(HttpStatusCode.InternalServerError, null, ScimErrorDetail.SSUnKnownReportError() + " " + message)) { StatusCode = (int)HttpStatusCode.InternalServerError };
        }
        [NonAction]
        public virtual async Task<IActionResult> SSCreateReportFail()
        {
            // CreateReport returns this when the upstream call that creates a report does not
            // succeed.
            await LogManager.Add(ScimErrorDetail.SSCreateReportFail(), HttpStatusCode.BadRequest);
            return new ObjectResult(new ScimError(HttpStatusCode.InternalServerError, null, ScimErrorDetail.SSCreateReportFail())) { StatusCode = (int)HttpStatusCode.InternalServerError };
        }
        [NonAction]
        public virtual async Task<IActionResult> FilterNotInProperFormat(string filter, string message = "")
        {
            await LogManager.Add(ScimErrorDetail.FilterNotInProperFormat(filter) + " " + message, HttpStatusCode.BadRequest);
            // Carries the InvalidFilter type so a malformed filter can be told apart from other
            // 400 responses.
            return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.InvalidFilter.Type, ScimErrorDetail.FilterNotInProperFormat(filter) + " " + message));
        }

        [NonAction]
        public virtual async Task<IActionResult> AttributeRequired(string fieldName)
        {
            await LogManager.Add(ScimErrorDetail.AttributeRequired(fieldName), HttpStatusCode.BadRequest);
            // CheckPatchError calls this with "op", "value" or "path" as the field name. The
            // response carries the InvalidValue type.
            return new BadRequestObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.InvalidValue.Type, ScimErrorDetail.AttributeRequired(fieldName)))));
        }

        [NonAction]
        public virtual IActionResult InvalidPath(string path)
        {
            // Synchronous and not logged; it only builds the 400 with the InvalidPath type.
            return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.InvalidPath.Type, ScimErrorDetail.InvalidPath(path)));
        }

        [NonAction]
        public virtual async Task<IActionResult> InvalidOperationType(string operationType, string message = "")
        {
            await LogManager.Add(ScimErrorDetail.InvalidOperationType(operationType) + " " + message, HttpStatusCode.BadRequest);
            // CheckPatchError passes the op text exactly as sent, before any lowercasing.
            return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.InvalidValue.Type, ScimErrorDetail.InvalidOperationType(operationType) + " " + message));
        }

        [NonAction]
        public virtual async Task<IActionResult> Mutability(string attribute)
        {
            await LogManager.Add(ScimErrorDetail.AttributeImmutable(attribute), HttpStatusCode.BadRequest);
            // Carries the Mutability type, for changes to an attribute that cannot be modified.
            return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.Mutability.Type, ScimErrorDetail.AttributeImmutable(attribute)));
        }

        [NonAction]
        public virtual async Task<IActionResult> NoTarget(string path, string message = "")
        {
            await LogManager.Add(ScimErrorDetail.NoTarget(path) + " " + message, HttpStatusCode.BadRequest);
            // Task.FromResult only wraps a result that is already built. CreateMultivaluedObjQuery
            // returns this when a filter matches none of the shapes it handles.
            return await Task.FromResult(new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.NoTarget.Type, ScimErrorDetail.NoTarget(path) + " " + message)));
        }

        [NonAction]
        public virtual async Task<IActionResult> InvalidSchema()
        {
            // CheckPatchError uses this when the patch body is null. The detail is the
            // InvalidSyntax type's own message.
            await LogManager.Add(ScimErrorType.InvalidSyntax.Message, HttpStatusCode.BadRequest);
            return await Task.FromResult(new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.InvalidSyntax.Type, ScimErrorType.InvalidSyntax.Message)));
        }

        [NonAction]
        public virtual async Task<IActionResult> InvalidValue(string message = "")
        {
            // The detail is the standard invalid-value text, a space, then the caller's message.
            await LogManager.Add(ScimErrorType.InvalidValue.Message + " " + message, HttpStatusCode.BadRequest);
            return await Task.FromResult(new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.InvalidValue.Type, ScimErrorType.InvalidValue.Message + " " + message)));
        }

        [NonAction]
        public virtual async Task<IActionResult> UnSupportedValueAttribute(string message = "")
        {
            // Same shape as InvalidValue, but with its own type, and the body goes through
            // RemoveEmptyChildren.
            await LogManager.Add(ScimErrorType.UnSupportedValueAttribute.Message + " " + message, HttpStatusCode.BadRequest);
            return new BadRequestObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.BadRequest, ScimErrorType.UnSupportedValueAttribute.Type, ScimErrorType.UnSupportedValueAttribute.Message + " " + message))));
        }

        [NonAction]
        public async Task<object> IsUserEnabled(string userID)
        {
            // Returns the parsed UniqueResource on success and an error IActionResult otherwise,
            // which is why the return type is object.
            var uniqueResourceUser = UniqueResource.GetInstance(userID);
            // An id that does not parse, or that names another resource type such as a group, is
            // reported as not found before any upstream call is made.
            if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                return await ResourceNotFound(userID);

            var client = _httpClientHelper;
            // The parsed resource's Id, not the caller's SCIM id, is appended to the user-by-id
            // path.
            var uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + uniqueResourceUser.Id);
            var userResponse = await client.GetURI(uri, await SSBaseUrl(), await PlatformBaseUrl());

            if (userResponse.IsSuccessStatusCode)
            {
                var jsonData = await userResponse.Content.ReadAsStringAsync();
                var userRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(jsonData);
                // Enabled is compared as text. Only a value equal to "false", ignoring case,
                // counts as disabled; null or any other text counts as enabled.
                if (userRecord.Enabled?.ToLower() == "false")
                    return await AttributeDisable(userID);

            }
            else
            if (userResponse.StatusCode == HttpStatusCode.BadRequest)
                return await ResourceNotFound(userID);
            else return await SSErrorResponse(userResponse);

            // Reached only for a success response whose record is not disabled.
            return uniqueResourceUser;
        }
        [NonAction]
        public async Task<object> IsGroupEnabled(string groupID)
        {

            var uniqueResourceGroup = UniqueResource.GetInstance(groupID);
            // Rejects ids that fail to parse or are not of the "groups" type before any upstream
            // call.
            if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != "groups")
                return await ResourceNotFound(groupID);

            var client = _httpClientHelper;

            var uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_GroupsByIDUrl + uniqueResourceGroup.Id);
            var groupResponse = await client.GetURI(uri, await SSBaseUrl(), await PlatformBaseUrl());
            if (groupResponse.IsSuccessStatusCode)
            {
                var jsonData = await groupResponse.Content.ReadAsStringAsync();
                // The group body is parsed into the user record type, and only its Enabled field
                // is read.
                var groupRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(jsonData);
                if (groupRecord.Enabled?.ToLower() == "false")
                    return await AttributeDisable(groupID);
            }

            // An upstream 400 becomes not found, and other failures go through SSErrorResponse. A
            // success whose record is not disabled falls through to return the parsed group.
            if (groupResponse.StatusCode == HttpStatusCode.BadRequest)
                return await ResourceNotFound(groupID);
            else if (!groupResponse.IsSuccessStatusCode)
                return await SSErrorResponse(groupResponse);
            else
                return uniqueResourceGroup;
        }
        [NonAction]
        public async Task<object> IsContainerEnabled(string containerID)
        {

            var uniqueResourceContainer = UniqueResource.GetInstance(containerID);
            // Rejects ids that fail to parse or are not of the "containers" type.
            if (uniqueResourceContainer == null || uniqueResourceContainer?.ResourceType != "containers")
                return await ResourceNotFound(containerID);

            var client = _httpClientHelper;

            // The container is looked up through the folder path with its upstream Id appended.
            var uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolder + uniqueResourceContainer.Id);
            var response = await client.GetURI(uri, await SSBaseUrl(), await PlatformBaseUrl());

            // Only existence is checked here. Every non-success status, including server errors,
            // is reported as not found.
            if (response.IsSuccessStatusCode)
                return uniqueResourceContainer;
            else
                return await ResourceNotFound(containerID);
        }

        [NonAction]
        public async Task<object> IsPrivilegedDataEnabled(string privilegedDataID)
        {
            var uniqueResourcePrivilegedData = UniqueResource.GetInstance(privilegedDataID);
            // Rejects ids that fail to parse or are not of the "privilegeddata" type.
            if (uniqueResourcePrivilegedData == null || uniqueResourcePrivilegedData?.ResourceType != "privilegeddata")
                return await ResourceNotFound(privilegedDataID);

            var client = _httpClientHelper;
            // Privileged data is looked up through the secret path with its upstream Id appended.
            var uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecret + uniqueResourcePrivilegedData.Id);
            var response = await client.GetURI(uri, await SSBaseUrl(), await PlatformBaseUrl());

            // Like the container check, every non-success status is reported as not found.
            if (response.IsSuccessStatusCode)
                return uniqueResourcePrivilegedData;
            else
                return await ResourceNotFound(privilegedDataID);
        }

        [NonAction]
        public string GetConnectionString()
        {
            // Each connection opened with an in-memory data source gets its own private database,
            // so tables loaded through sqlite_conn are visible only through that same connection.
            return "Data Source=:memory:;PRAGMA case_sensitive_like=OFF; Version=3";
        }

        [NonAction]
        public async Task<SecretServerReportSummaryRequestResponse> GetAllSSReports()
        {
            var client = _httpClientHelper;
            // Fetches the upstream report list and deserializes the body into the report summary
            // type.
            var uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_All_Report);
            var response = await client.GetURI(uri, await SSBaseUrl(), await PlatformBaseUrl());
            var jsonData = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<SecretServerReportSummaryRequestResponse>(jsonData);
        }

        [NonAction]
        protected internal void InsertDataIntoSqliteTable(DataSet ds)
        {

            // Needs sqlite_conn to be open, with a table for each DataTable name whose columns
            // match the DataTable's column order, because the insert lists no column names.
            using (SQLiteCommand command = new SQLiteCommand(sqlite_conn))
            {
                // One transaction covers every row of every table. An exception before Commit
                // disposes the transaction uncommitted, which rolls back all rows loaded so far.
                using (SQLiteTransaction trans = this.sqlite_conn.BeginTransaction())
                {

                    foreach (DataTable dt in ds.Tables)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            StringBuilder builder = new StringBuilder();
                            // The table name is double-quoted and any embedded quote is doubled.
                            // For example, a table named a"b becomes "a""b".
                            builder.Append("insert into ")
                                .Append("\"").Append(dt.TableName.Replace("\"", "\"\"")).Append("\"")
                                .Append(" values (");

                            List<SQLiteParameter> parametersList = new List<SQLiteParameter>();
                            for (int j = 0; j < dt.Rows[i].ItemArray.Length; j++)
                            {
                                object value = dt.Rows[i].ItemArray[j];
                                // DBNull is written as a literal null instead of a parameter, so
                                // parameter numbers follow column positions and can skip. For
                                // example, a row (1, DBNull, x) gives values
                                // (@param0,null,@param2).
                                if (value is DBNull) builder.Append("null");
                                else
                                {
                                    builder.Append("@param").Append(j);
                                    SQLiteParameter param = new SQLiteParameter("@param" + j, value);
                                    parametersList.Add(param);
                                }

                                if (j < dt.Rows[i].ItemArray.Length - 1)
                                    builder.Append(',');
                            }

                            builder.Append("); ");
                            command.CommandText = builder.ToString();
                            // The same command object is reused for every row, so the previous
                            // row's parameters must be cleared first.
                            command.Parameters.Clear();
                            command.Parameters.AddRange(parametersList.ToArray());
                            command.ExecuteNonQuery();
                        }
                    }
                    trans.Commit();
                }
            }

        }

        [NonAction]
        public virtual async Task<IActionResult> CheckPatchError(PatchRequest patchRequest)
        {

            // The checks run in order and the first failure is returned. A null return means the
            // request passed.
            if (patchRequest == null)
                return await InvalidSchema();

            if (patchRequest.Operations == null || patchRequest.Operations.Count() == 0)
                return await ObjectNotNull("Operation");

            // Missing op values are rejected before the loop below, which calls ToLower on each
            // op.
            if (patchRequest.Operations.Where(x => string.IsNullOrEmpty(x.OperationType)).Count() > 0)
                return await AttributeRequired("op");

            foreach (var operation in patchRequest.Operations)
            {
                if (!OperationTypes.Contains(operation.OperationType.ToLower()))
                    return await InvalidOperationType(operation.OperationType);
            }

            // add and replace need a value. A value that converts to a null or empty string fails
            // here.
            if (patchRequest.Operations.Where(x => (x.OperationType.ToLower() == "add" || x.OperationType.ToLower() == "replace") && (string.IsNullOrEmpty(Convert.ToString(x.Value)))).Count() > 0)
                return await AttributeRequired("value");

            // remove needs a path, while add and replace may leave it out.
            if (patchRequest.Operations.Where(x => x.OperationType.ToLower() == "remove" && string.IsNullOrEmpty(x.Path)).Count() > 0)
                return await AttributeRequired("path");
            return null;
        }

        [NonAction]
        public async Task<string> FindField(string fieldString)
        {
            // Returns the leading attribute name, splitting on dot, bracket and space. For
            // example, "emails[type eq x].value" gives "emails" and "name.givenName" gives "name".
            if (string.IsNullOrEmpty(fieldString))
                return null;

            return await Task.FromResult(fieldString.Split(new string[] { ".", "[", " " }, StringSplitOptions.RemoveEmptyEntries)[0]);
        }

        [NonAction]
        public async Task<bool> IgnoreFields(string field)
        {
            // An exact, case-sensitive match against Fields.
            return await Task.FromResult(Fields.Contains(field));
        }
        [NonAction]
        public async Task<object> CreateMultivaluedObjQuery(string filterstring, string path)
        {
            var scimFilter = new ScimFilter();
            // ScimFilter.SplitString breaks the filter into clauses. Each branch then picks the
            // clauses it needs, based on substring tests on the raw filter text.
            var arrayFilter = await scimFilter.SplitString(filterstring);
            string queryStr = null;
            // When value and display are joined by "and", only the value clause is kept and the
            // display clause is dropped.
            if (filterstring.Contains("value =") && filterstring.Contains(" and ") && filterstring.Contains("display "))
            {
                queryStr = arrayFilter.Where(x => x.Contains("value =")).FirstOrDefault();
            }
            else if (filterstring.Contains("value =") && filterstring.Contains(" or ") && filterstring.Contains("display "))
            {
                queryStr = arrayFilter.Where(x => x.Contains("value =")).FirstOrDefault();
                // Under "or", the display clause becomes a lowercase comparison chosen by where
                // the % wildcards sit. "%adm%" gives Contains, "%adm" gives EndsWith, and "adm%"
                // gives StartsWith. A display clause without a wildcard leaves only the value
                // clause.
                string displayStr = arrayFilter.Where(i => i.Contains("display ")).FirstOrDefault().ToLower();
                if (await scimFilter.ContainsAll(displayStr, new[] { "\"%", "%\"" }))
                {

                    queryStr = queryStr + " or display.ToLower().Contains(" + await scimFilter.ReplaceDisplayField(displayStr) + ")";
                }
                else if (displayStr.Contains("\"%"))
                {
                    queryStr = queryStr + " or display.ToLower().EndsWith(" + await scimFilter.ReplaceDisplayField(displayStr) + ")";
                }
                else if (displayStr.Contains("%\""))
                {
                    queryStr = queryStr + " or display.ToLower().StartsWith(" + await scimFilter.ReplaceDisplayField(displayStr) + ")";
                }
            }
            else if (filterstring.Contains("value =") && !filterstring.Contains(" or ") && !filterstring.Contains(" and ") && !filterstring.Contains("display "))
            {
                // A lone value comparison is passed through unchanged.
                queryStr = arrayFilter.Where(x => x.Contains("value =")).FirstOrDefault();
            }
            else if (filterstring.Contains("display =") && !filterstring.Contains(" or ") && !filterstring.Contains(" and ") && !filterstring.Contains("value ="))
            {
                // A lone display equality is lowercased as a whole, to match the lowercased
                // display comparisons built in the other branches.
                queryStr = Convert.ToString(arrayFilter.Where(x => x.Contains("display =")).FirstOrDefault()).ToLower();
            }
            else if (filterstring.Contains("display ") && !filterstring.Contains(" or ") && !filterstring.Contains(" and ") && !filterstring.Contains("value ="))
            {
                // A lone display clause that is not an equality uses the same wildcard mapping
                // with no value prefix. Without a wildcard, queryStr stays null and null is
                // returned.
                string displayStr = arrayFilter.Where(i => i.Contains("display ")).FirstOrDefault().ToLower();
                if (await scimFilter.ContainsAll(displayStr, new[] { "\"%", "%\"" }))
                {
                    queryStr = "display.ToLower().Contains(" + await scimFilter.ReplaceDisplayField(displayStr) + ")";
                }
                else if (displayStr.Contains("\"%"))
                {
                    queryStr = "display.ToLower().EndsWith(" + await scimFilter.ReplaceDisplayField(displayStr) + ")";
                }
                else if (displayStr.Contains("%\""))
                {
                    queryStr = "display.ToLower().StartsWith(" + await scimFilter.ReplaceDisplayField(displayStr) + ")";
                }
            }

            else if (filterstring.Contains("value =") && filterstring.Contains(" or ") && !filterstring.Contains(" and ") && !filterstring.Contains("display "))
            {
                // Several value comparisons joined by "or" are rejoined with " or ". For example,
                // value = "1" or value = "2" keeps both clauses. Any filter shape not handled
                // above gets the NoTarget error instead.
                queryStr = string.Join(" or ", arrayFilter.Where(x => x.Contains("value =")));
            }
            else
                return await NoTarget(path);

            // The result is the query string, which can be null. Only the final else branch
            // returns an IActionResult instead.
            return await Task.FromResult(queryStr);
        }

        [NonAction]
        public string CreateRefField(string url, string schema)
        {
            // Inserts the schema and a colon after the last slash. For example, url "a/b/Users"
            // with schema "s" gives "a/b/s:Users". With no slash, LastIndexOf returns -1 and the
            // prefix goes at the start.
            int index = url.LastIndexOf('/');
            return url.Insert(index + 1, schema + ":");
        }

        [NonAction]
        public async Task<IActionResult> SyncErrorResponse(HttpResponseMessage response, string message)
        {
            // The upstream message is appended to the caller's message on a new line. When the
            // body parses to null, the status name is appended instead.
            var err = JsonConvert.DeserializeObject<SecretServerErrorResponse>(await response.Content.ReadAsStringAsync());
            message += err != null ? "\r\n" + err.Message : "\r\n" + response.StatusCode.ToString();
            await LogManager.Add(message, HttpStatusCode.BadRequest);
            // Except for 503, the requested URI is added to the detail so the response shows which
            // upstream call failed.
            return new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(response.StatusCode, null, response.StatusCode == HttpStatusCode.ServiceUnavailable ? message : message + "\r\n Requested Uri: " + response.RequestMessage.RequestUri.AbsoluteUri)))) { StatusCode = (int)response.StatusCode };

        }

        [NonAction]
        public Settings GetPermissionMapping(Subscriber subscriber, string itemName, string permission)
        {
            // A subscriber without advanced notes yields null.
            var advancedSettings = subscriber.Notes?.Advanced;
            if (advancedSettings == null)
                return null;

            // The item name is matched ignoring case. ThirdPartyValue is trimmed and upper-cased
            // but the permission is only upper-cased, so callers pass it already trimmed. For
            // example, a stored " read " matches "Read".
            return advancedSettings.FirstOrDefault(item => item.Name.ToUpperInvariant() == itemName.ToUpperInvariant() &&
                item.ThirdPartyValue.ToUpperInvariant().Trim() == permission.ToUpperInvariant());
        }

        /*
        ** Here we look through split the PD value and see if it matches any permissions (not case sensitive).
        ** If it matches it uses the passed in SS value (which can be different casing)
        ** e.g. "Edit" permission given in SCIM and "EDIT" in SD_Container_Groups - we send "EDIT"
        ** if not found and the permission string is not empty we then look through the subscriber's permission mappings
        ** to see if any values match; if not the invalid right is logged and "View" is used
        */
        [NonAction]
        public async Task<string> SetPermission(string[] pdValue, string itemname, string permission)
        {
            // View is the result for an empty permission, and also for an unmatched one when no
            // mapping or no subscriber is found.
            string ssValue = "View";
            if (!String.IsNullOrEmpty(permission))
            {

                bool isPermitted = false;
                foreach (string pd in pdValue)
                {
                    if (pd.Equals(permission.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        ssValue = pd;
                        isPermitted = true;
                        break;
                    }
                }

                if (!isPermitted)
                {
                    // The subscriber lookup runs only when no direct match was found, so a direct
                    // match needs no upstream call.
                    var tmpCurrentSubscriber = await GetCurrentSubscriber();

                    if (tmpCurrentSubscriber != null)
                    {
                        // The permission is trimmed here to meet GetPermissionMapping's
                        // comparison, which trims only the stored value.
                        var currentMapping = GetPermissionMapping(tmpCurrentSubscriber, itemname, permission.Trim());
                        if (currentMapping != null)
                        {
                            ssValue = currentMapping.SSValue;
                        }
                        else
                            await LogManager.Add(ScimErrorDetail.InvalidRight(permission), HttpStatusCode.NotFound);
                    }

                }

            }
            return ssValue;
        }
        [NonAction]
        public async Task<object> CreateReport(string name, string categoryId, string reportSql, string description)
        {
            var client = _httpClientHelper;
            var uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_All_Report);
            // Checks the existing upstream report list before creating anything, so a report with
            // this name is reused.
            var response = await client.GetURI(uri, await SSBaseUrl(), await PlatformBaseUrl());
            SecretServerReportSummaryRequestResponse reportSummaryObj = JsonConvert.DeserializeObject<SecretServerReportSummaryRequestResponse>(await response.Content.ReadAsStringAsync());
            // The lookup is by exact, case-sensitive name. An absent report gives a null ID, which
            // GetValueOrDefault treats the same as 0.
            var reportID = reportSummaryObj.ReportList.FirstOrDefault(x => x.Name == name)?.ID;
            if (reportID.GetValueOrDefault() == 0)
            {
                // Body for the custom-report creation call. categoryId is sent as the string it
                // was given.
                var bodyReport = new Dictionary<string, string>()
                {
                    { "name", name },
                    { "categoryId", categoryId },
                    { "reportSql", reportSql },
                    { "description", description }
                };
                uri = new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_Create_Custom_Report);
                response = await _httpClientHelper.PostURI(uri, bodyReport, await SSBaseUrl(), await PlatformBaseUrl());
                if (response.IsSuccessStatusCode)
                {
                    SecretServerReport reportObj = JsonConvert.DeserializeObject<SecretServerReport>(await response.Content.ReadAsStringAsync());
                    reportID = reportObj.ID;
                }
                else
                {
                    return await SSCreateReportFail();
                }
            }
            // Returns the existing or new report ID, or the failure IActionResult from
            // SSCreateReportFail, which is why the return type is object.
            return reportID;
        }

    }
}
