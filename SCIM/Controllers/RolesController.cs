/*
 * Serves SCIM role resources under v2/roles by translating between SCIM requests and the SS REST
 * API, which it reaches through HTTPClientHelper. A single-role read fetches the role and maps it
 * with CreateSCIMRole. List and search both go through Query: it pulls role rows from an SS
 * report, loads them into SQLite tables, and runs the converted SCIM filter, sort and paging there
 * as SQL. Patch walks the operations in order and changes membership by adding or removing groups
 * on the role; users are represented by their personal groups, so each user is first resolved to
 * that group. The helpers return null on success or an IActionResult error, which callers return
 * unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using SCIM.Extensions;
using SCIM.Models;
using SCIM.Models.Role;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using SCIM.Querying;
using System.Linq.Dynamic.Core;
using Newtonsoft.Json;
using SCIMConnector.Models.Patch;
using SecretServer.Model;
using SCIM.Models.Users;
using System.Net;
using SCIM.Helpers;
using Newtonsoft.Json.Linq;
using System.Linq;


namespace SCIM.Controllers
{
    /// <summary>
    /// Requests must be authenticated in the Application role. The SSTokenFilter and
    /// UniqueResourceFilter service filters and the Log attribute apply to every action of the
    /// controller.
    /// </summary>
    [Route("v2/roles")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    
    public class RolesController : BaseController
    {
        /// <summary>
        /// The helper passed to the base constructor is also kept here, so this controller's own SS
        /// calls use that same instance.
        /// </summary>
        private readonly HTTPClientHelper _httpClientHelper;

        /// <summary>
        /// Every dependency is forwarded to the base constructor. The URL helpers (SSBaseUrl,
        /// PlatformBaseUrl, SCIMBaseUrl), the error-response methods and sqlite_conn used
        /// throughout are inherited, not defined here.
        /// </summary>
        public RolesController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
        }

        #region Get Role

        /// <summary>
        /// Returns the information about the specified Role
        /// </summary>
        /// <param name="roleId">Identifier of the Role resource to be returned</param>
        /// <returns>The specified Role resource</returns>
        [Route("{roleId}")]
        [HttpGet]
        public async Task<IActionResult> Get(string roleId)
        {
            // SSBaseUrl is resolved twice and PlatformBaseUrl once per call. The role id is
            // appended unchanged after SS_GetRoleById, so roleId 5 requests that path followed by
            // 5.
            HttpResponseMessage httpResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_GetRoleById + roleId), await SSBaseUrl(), await PlatformBaseUrl());

            // On success the SS body is deserialized and mapped to SCIM. A 400 from SS becomes a
            // SCIM not-found for the urn-prefixed id, and any other non-success status is relayed
            // through SSErrorResponse.
            if (httpResponse.IsSuccessStatusCode)
            {
                SecretServerRole secretServerRole = JsonConvert.DeserializeObject<SecretServerRole>(await httpResponse.Content.ReadAsStringAsync());
                RoleExtension role = await CreateSCIMRole(secretServerRole);
                // The mapped role is converted to a JToken and passed through RemoveEmptyChildren
                // before it is wrapped in a 200 response.
                return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(role))));
            }
            else if (httpResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                return await ResourceNotFound("urn:ietf:params:scim:schemas:2.0:Roles:" + roleId);
            else
                return await SSErrorResponse(httpResponse);
        }

        #endregion

        #region Query Role [GET]

        /// <summary>
        /// Returns the information about the specified Roles
        /// </summary>
        /// <param name="options">This contains SCIM querying parameters filter, includes, attributes <see cref="ScimQueryOptions"/>. 
        ///  ex. /v2/roles?filter=schemas co "urn:ietf:params:scim:schemas:core:2.0:Role" &amp;  attributes =id,value &amp; excludedAttributes = active &amp; sortBy = value &amp;sortOrder = ascending &amp; startIndex = 1 &amp; count = 100
        /// </param>
        /// <returns>The specified Roles resource</returns>
        /// <remarks>Sample only describes optional parameters</remarks>
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
        {
            // Query-string form of listing. It shares Query with Search, so both accept the same
            // filter, attribute, sort and paging options.
            return await Query(options);
        }

        #endregion

        #region Search Role [POST]
        /// <summary>
        /// Returns the information about the specified Roles
        /// </summary>
        /// <param name="options">This contains SCIM querying parameters filter, includes, attributes <see cref="ScimQueryOptions"/>
        /// Ex: Includes: {"attributes" : ["id","value"],
        ///                   "excludedAttributes":["active"],
        ///                   "count":1,
        ///                   "startIndex":1,
        ///                   "filter":"externalId ew \"ext\"",
        ///                   "sortBy": "value",
        ///                   "sortOrder":"ascending"
        /// }
        /// </param>
        /// <returns>The specified Roles resource</returns>
        /// <remarks>Sample only describes optional parameters</remarks>
        [AcceptVerbs("POST")]
        [Route("search")]
        public async Task<IActionResult> Search([FromBody] ScimQueryOptions options)
        {
            // Body form of listing. ScimQueryOptions read from JSON takes the same Query path,
            // where a null body falls back to the defaults set there.
            return await Query(options);
        }
        #endregion

        #region Patch Role
        /// <summary>
        /// Perform Patch operation on specified Role 
        /// </summary>
        /// <param name="roleId">Identifier of the Role resource to be updated.</param>
        /// <param name="patchRequest">Object contains operation, path and value.</param>
        /// <returns>The updated Role resource</returns>
        [Route("{roleId}")]
        [HttpPatch]
        public async Task<IActionResult> Patch(string roleId, [FromBody] PatchRequest patchRequest)
        {
            // The request shape is checked first. A non-null result from CheckPatchError is an
            // error response, returned before any SS call is made.
            var error = await CheckPatchError(patchRequest);
            if (error != null)
                return error;

            // The role is loaded before any change, so an unknown id fails early as not-found
            // (400) or as a relayed SS error, and the role details can be echoed back at the end.
            HttpResponseMessage roleResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetRoleById + roleId)), await SSBaseUrl(), await PlatformBaseUrl());
            if (!roleResponse.IsSuccessStatusCode)
            {
                if (roleResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    return await ResourceNotFound("urn:ietf:params:scim:schemas:2.0:Roles:" + roleId);
                return await SSErrorResponse(roleResponse);
            }

            // sRole holds the role as read before the operations. The final response is built from
            // it, not from a fresh read after the changes.
            SecretServerRole sRole = JsonConvert.DeserializeObject<SecretServerRole>(await roleResponse.Content.ReadAsStringAsync());
            foreach (var pathOperation in patchRequest.Operations)
            {
                // FindField maps the operation's path to a field name, which is lower-cased for
                // comparison. A null or empty result is handled below as a path-less operation
                // whose value carries the attributes.
                string path = await FindField(pathOperation.Path);
                path = string.IsNullOrEmpty(path) ? path : path.ToLower();
                // Operation names compare case-insensitively, so "Add" and "ADD" both take the add
                // branch.
                string operation = pathOperation.OperationType.ToLower();
                //Identify path UserRecord properties
                if (path == "id")
                {
                    // Any operation aimed at id is refused as a mutability error. This ends the
                    // whole request even when earlier operations have already changed SS.
                    return await Mutability("id");
                }
                //Add User Assignments 
                else if (operation == "add")
                {
                    if (path == ScimConstants.Users.ToLower())
                    {
                        try
                        {
                            // The value must deserialize to a Member list. Any exception, whether
                            // from deserialization or from the SS calls it triggers, comes back as
                            // an invalid-value response.
                            List<Member> userList = (List<Member>)JsonConvert.DeserializeObject<List<Member>>(Convert.ToString(pathOperation.Value));
                            var res = await RoleUsersPathOperations(userList, roleId, operation, pathOperation.Path);
                            // A non-null result is an error response from a helper. It stops
                            // processing of the remaining operations.
                            if (res != null)
                                return (IActionResult)res;
                        }
                        catch (Exception)
                        {
                            return await InvalidValue("");
                        }
                    }
                    else if (path == ScimConstants.Groups.ToLower())
                    {
                        // The group value deserializes to UserGroup entries whose Value holds the
                        // SCIM group id that AddGroups resolves.
                        List<UserGroup> roleGroupList = (List<UserGroup>)JsonConvert.DeserializeObject<List<UserGroup>>(Convert.ToString(pathOperation.Value));
                        var res = await RoleGroupsPathOperations(roleGroupList, roleId, operation, pathOperation.Path);
                        if (res != null)
                            return (IActionResult)res;
                    }
                    else if (string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            // With no path, the value is parsed as a JSON object and each
                            // top-level property is matched case-insensitively to users or groups;
                            // other properties are ignored. For example,
                            // {"users":[...],"groups":[...]} runs a users add and then a groups
                            // add, in property order.
                            JObject valueObject = JObject.Parse(pathOperation.Value.ToString());
                            foreach (var attribute in valueObject.Children())
                            {
                                
                                // The cast holds because the children of a JObject are its
                                // JProperty entries.
                                var prop = ((JProperty)attribute);
                                if (prop.Name.ToLowerInvariant() == ScimConstants.Users.ToLowerInvariant())
                                {
                                    List<Member> userList = JsonConvert.DeserializeObject<List<Member>>(Convert.ToString(prop.Value));
                                    // The operation's own path, empty here, is passed on. For add,
                                    // RoleUsersPathOperations does not use it.
                                    var res = await RoleUsersPathOperations(userList, roleId, operation, pathOperation.Path);
                                    if (res != null)
                                        return (IActionResult)res;
                                }
                                else if (prop.Name.ToLowerInvariant() == ScimConstants.Groups.ToLowerInvariant())
                                {
                                    List<UserGroup> roleGroupList = JsonConvert.DeserializeObject<List<UserGroup>>(Convert.ToString(prop.Value));
                                    var res = await RoleGroupsPathOperations(roleGroupList, roleId, operation, pathOperation.Path);
                                    if (res != null)
                                        return (IActionResult)res;
                                }
                               
                            }
                        }
                        catch (Exception)
                        {
                            return await InvalidValue("");
                        }
                    }
                }
                //Remove User Assignments 
                else if (operation == "remove")
                {
                    if (path == ScimConstants.Users.ToLower())
                    {
                        // A value list with a remove is accepted only with the bare users path. It
                        // is rewritten into a filtered path, so RemoveUsers handles both request
                        // styles the same way.
                        if (pathOperation.Value != null)
                        {
                            if (pathOperation.Path.ToLower() == ScimConstants.Users.ToLower())
                            {
                                try
                                {
                                    string final_filter = "";
                                    List<Member> userList = (List<Member>)JsonConvert.DeserializeObject<List<Member>>(Convert.ToString(pathOperation.Value));
                                    // Example: values u1 and u2 become value ="u1" or value ="u2",
                                    // and the path becomes ScimConstants.Users followed by [value
                                    // ="u1" or value ="u2"].
                                    string[] userListInFilterFormat = userList.Select(x => "value =\"" + x.Value + "\"").ToArray();
                                    //convert userlist to filter query
                                    final_filter = string.Join(" or ", userListInFilterFormat);
                                    pathOperation.Path = ScimConstants.Users + "[" + final_filter + "]";
                                }
                                catch (Exception)
                                {
                                    // A value that does not deserialize to a member list is
                                    // reported as no target for the path.
                                    return await NoTarget(path, "");
                                }
                            }
                            else
                            {
                                // A value combined with a filtered or sub-attribute users path is
                                // refused as unsupported.
                                return await UnSupportedValueAttribute("");
                            }
                        }
                        //Remove User Assignments  as we are getting path and value id list
                        ///rest URL Roles users[type eq "direct" and value eq "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:1ee9665b-f8ec-f011-8f93-de70f1e5b5b8"]
                        var res = await RemoveUsers(pathOperation.Path, roleId);

                        if (res != null)
                            return (IActionResult)res;
                    }
                    else if (path == ScimConstants.Groups.ToLower())
                    {
                        if (pathOperation.Value != null)
                        {
                            // Same rewrite as for users. A group value list is accepted only with
                            // the bare groups path and becomes a filter of value = entries joined
                            // by or.
                            if (pathOperation.Path.ToLower() == ScimConstants.Groups.ToLower())
                            {
                                try
                                {
                                    string final_filter = "";
                                    List<UserGroup> groupList = (List<UserGroup>)JsonConvert.DeserializeObject<List<UserGroup>>(Convert.ToString(pathOperation.Value));
                                    string[] groupListInFilterFormat = groupList.Select(x => "value =\"" + x.Value + "\"").ToArray();
                                    //convert userlist to filter query
                                    final_filter = string.Join(" or ", groupListInFilterFormat);
                                    pathOperation.Path = ScimConstants.Groups + "[" + final_filter + "]";
                                }
                                catch (Exception)
                                {
                                    // A value that does not deserialize to a group list is
                                    // reported as no target.
                                    return await NoTarget(path, "");
                                }
                            }
                            else
                            {
                                // A value together with a filtered groups path is refused as
                                // unsupported.
                                return await UnSupportedValueAttribute("");
                            }
                        }

                        //Remove Group Assignments  as we are getting path and value id list
                        var res = await RemoveGroups(pathOperation.Path, roleId);
                        if (res != null)
                            return (IActionResult)res;
                    }
                }
                //Replace Role Assignments
                else if (operation == "replace")
                {
                    // Replace reuses the add helpers with operation "replace". They first remove
                    // the current assignments selected by the path, then add the supplied ones.
                    if (path == ScimConstants.Users.ToLower())
                    {
                        try
                        {
                            List<Member> userList = (List<Member>)JsonConvert.DeserializeObject<List<Member>>(Convert.ToString(pathOperation.Value));
                            var res = await RoleUsersPathOperations(userList, roleId, operation, pathOperation.Path);
                            if (res != null)
                                return (IActionResult)res;
                        }
                        catch (Exception)
                        {
                            return await InvalidValue("");
                        }
                    }
                    else if (path == ScimConstants.Groups.ToLower())
                    {
                        // Unlike the add branch for groups, replace wraps group deserialization
                        // and its SS calls in a try, so any exception becomes an invalid-value
                        // response.
                        try
                        {
                            List<UserGroup> roleGroupList = (List<UserGroup>)JsonConvert.DeserializeObject<List<UserGroup>>(Convert.ToString(pathOperation.Value));
                            var res = await RoleGroupsPathOperations(roleGroupList, roleId, operation, pathOperation.Path);
                            if (res != null)
                                return (IActionResult)res;
                        }
                        catch (Exception)
                        {
                            return await InvalidValue("");
                        }
                    }
                    else if (string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            // Path-less replace parses the value object the same way as path-less
                            // add and acts on its users and groups properties in order.
                            JObject valueObject = JObject.Parse(pathOperation.Value.ToString());
                            foreach (var attribute in valueObject.Children())
                            {
                               
                                var prop = ((JProperty)attribute);
                                if (prop.Name.ToLowerInvariant() == ScimConstants.Users.ToLowerInvariant())
                                {
                                    List<Member> userList = JsonConvert.DeserializeObject<List<Member>>(Convert.ToString(prop.Value));
                                    // Here the lower-cased property name is passed as the path.
                                    // With no brackets in it, the removal step clears every
                                    // current assignment of that kind before the new list is
                                    // added.
                                    var res = await RoleUsersPathOperations(userList, roleId, operation, prop.Name.ToLowerInvariant());
                                    if (res != null)
                                        return (IActionResult)res;
                                }
                                else if (prop.Name.ToLowerInvariant() == ScimConstants.Groups.ToLowerInvariant())
                                {
                                    List<UserGroup> roleGroupList = JsonConvert.DeserializeObject<List<UserGroup>>(Convert.ToString(prop.Value));
                                    var res = await RoleGroupsPathOperations(roleGroupList, roleId, operation, prop.Name.ToLowerInvariant());
                                    if (res != null)
                                        return (IActionResult)res;
                                }
                                
                            }
                        }
                        catch (Exception)
                        {
                            return await InvalidValue("");
                        }
                    }
                }
            }
            // Reached only when no operation returned an error. Unrecognised operations, and
            // removes whose path is neither users nor groups, are skipped without error. The body
            // reflects the role as read before the changes.
            return new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(await CreateSCIMRole(sRole))));

        }

        #endregion

        #region Role [GET] Private Methods

        /// <summary>
        /// Role list from SS using report converted to SCIM
        /// </summary>
        /// <param name="options">ScimQueryOptions Object</param>
        /// <returns>SCIM Role List</returns>
        [NonAction]
        private async Task<IActionResult> Query(ScimQueryOptions options)
        {

            // A missing options object falls back to the first ten rows with no filter.
            if (options == null) options = new ScimQueryOptions
            {
                StartIndex = 1,
                Count = 10,
                Filter = string.Empty
            };

            // The caller's original filter is kept for the error message, because options.Filter
            // is overwritten with its SQL form below.
            string filter = options.Filter;
            DataSet ds;
            dynamic resources;

            try
            {
                // open sqlite connection
                CreateSQLiteTable();

                // AddJSONToDataTable returns either a filled DataSet or an error result. Anything
                // that is not a DataSet goes back to the client unchanged, and the finally block
                // still closes the connection.
                dynamic resourceDataSet = await AddJSONToDataTable();

                if (resourceDataSet is DataSet)
                    InsertDataIntoSqliteTable(resourceDataSet);
                else
                    return resourceDataSet;

                try
                {
                    // Format SCIM request filter to SQL filter
                    ScimFilter scimfil = new ScimFilter();
                    // The filter is lower-cased before ScimFilter converts it to SQLite syntax,
                    // and SortBy goes through ChangeDateColumn. Any exception in conversion, SQL
                    // execution or shaping is reported as a badly formatted filter.
                    options.Filter = scimfil.FormatStringSQLite(options.Filter?.ToLower()).ToString();
                    options.SortBy = scimfil.ChangeDateColumn(options.SortBy?.ToLower());

                    // Fetch data from sqlite using filter
                    ds = FilterDataFromSQLite(options);
                    // Rows from the Records table are turned into RoleExtension objects,
                    // serialized, and then trimmed to the requested attributes.
                    resources = IncludeAndExcludeFields(JsonConvert.SerializeObject(ConvertDataSetTOListObject(ds.Tables["Records"])), options);
                }
                catch (Exception)
                {
                    return await FilterNotInProperFormat(filter, "");
                }
            }
            catch (InvalidOperationException)
            {
                //errors related to SQLite database
                return await SQLiteErrorResponse("");
            }

            catch (Exception)
            {
                return await SSUnKnownReportError("");
            }
            finally
            {
                // This closes the inherited connection on every exit path. FilterDataFromSQLite
                // may already have closed it, hence the state check.
                if (sqlite_conn != null && sqlite_conn.State == System.Data.ConnectionState.Open)
                    sqlite_conn.Close();
            }

            // TotalResults comes from the distinct-id count row. StartIndex falls back to 1 for
            // zero or negative input, and ItemsPerPage echoes the requested Count rather than the
            // number of roles returned.
            ScimListResponse response = new ScimListResponse
            {
                // Converted data value into scim list object 

                TotalResults = Convert.ToInt32(ds.Tables["TotalRecords"].Select().FirstOrDefault()["Total"]),
                StartIndex = options.StartIndex > 0 ? options.StartIndex : 1,
                ItemsPerPage = options.Count,
                Resources = resources,
            };
            return new OkObjectResult(response);

        }

        /// <summary>
        /// Create Sqlite table and columns to save and filter data
        /// Execute create table query
        /// </summary>
        [NonAction]
        private void CreateSQLiteTable()
        {
            // Both tables are created in one batch. Text columns use COLLATE NOCASE, so
            // comparisons ignore case, and Meta keeps epoch copies of the two dates as integers.
            // Without IF NOT EXISTS, the statement fails if either table already exists on the
            // connection's database.
            string sqliteCmd = "create table Roles (Id INTEGER primary key,Schemas TEXT COLLATE NOCASE, Value TEXT COLLATE NOCASE, Display TEXT COLLATE NOCASE, Type TEXT COLLATE NOCASE, Enabled TEXT COLLATE NOCASE);"
                      + "create table Meta(RoleId INTEGER , resourceType  TEXT COLLATE NOCASE, created  TEXT COLLATE NOCASE, lastModified TEXT COLLATE NOCASE, location  TEXT COLLATE NOCASE, version  TEXT COLLATE NOCASE,epochcreated INTEGER,epochlastModified INTEGER, FOREIGN KEY(RoleId) REFERENCES Roles(Id));";
            // The connection is stored in the inherited sqlite_conn field.
            // InsertDataIntoSqliteTable and FilterDataFromSQLite reuse it, so this method must run
            // first.
            sqlite_conn = new SQLiteConnection(GetConnectionString());
            sqlite_conn.Open();
            SQLiteCommand command = sqlite_conn.CreateCommand();
            command.CommandText = sqliteCmd;
            command.ExecuteNonQuery();
        }


        /// <summary>
        /// From JSON, Addremove attributes, add meta attributes
        /// </summary>
        /// <returns>Data Table</returns>
        [NonAction]
        public async Task<dynamic> AddJSONToDataTable()
        {
            HttpResponseMessage httpResponse = null;
            // The report list is searched by name for SS_Report_All_Role. The matching report's id
            // drives the data request below.
            HttpResponseMessage httpResponseReport = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_All_Report), await SSBaseUrl(), await PlatformBaseUrl());
            SecretServerReportSummaryRequestResponse secretServerReportSummaryRequestResponse = JsonConvert.DeserializeObject<SecretServerReportSummaryRequestResponse>(await httpResponseReport.Content.ReadAsStringAsync());
            var reportID = secretServerReportSummaryRequestResponse.ReportList.FirstOrDefault(x => x.Name == ScimConstants.SS_URL.SS_Report_All_Role)?.ID;

            // If that report is missing or has id 0, it is created from the SQL file under
            // ContentRootPath and its new id is used. A failed creation returns
            // SSCreateReportFail.
            if (reportID == null || reportID == 0)
            {
                var bodyReport = new Dictionary<string, string>();
                bodyReport.Add("name", ScimConstants.SS_URL.SS_Report_All_Role);
                bodyReport.Add("categoryId", ScimConstants.SS_URL.SS_RoleCategoryID);
                // ReadAllText throws if the SQL file is absent. Inside Query, that exception
                // reaches the generic handler and becomes an unknown report error.
                bodyReport.Add("reportSql", System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_All_Role.sql")));
                bodyReport.Add("description", ScimConstants.SS_URL.SS_Report_All_Role);

                HttpResponseMessage httpCreateReportResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_Create_Custom_Report), bodyReport, await SSBaseUrl(), await PlatformBaseUrl());
                if (httpCreateReportResponse.IsSuccessStatusCode)
                {
                    SecretServerReport secretServerReport = JsonConvert.DeserializeObject<SecretServerReport>(await httpCreateReportResponse.Content.ReadAsStringAsync());
                    reportID = secretServerReport.ID;
                }
                else
                {
                    return await SSCreateReportFail();
                }
            }
            var body = new Dictionary<string, string>();
            // The report id travels as a string because the request body is a string dictionary.
            body.Add("id", Convert.ToString(reportID));
            //calling report api to fetch all role data
            httpResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());

            // The tables are built even when the request fails or returns no rows. An empty report
            // therefore yields an empty DataSet and, later, a total of zero.
            DataSet _dataSet = CreateDataSet();
            if (httpResponse.IsSuccessStatusCode)
            {
                var secretServerReport = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await httpResponse.Content.ReadAsStringAsync());
                if (secretServerReport.rows.Count() > 0)
                {
                    // One RoleExtension is created only to supply the Schemas value written to
                    // every row.
                    var role = new RoleExtension();
                    foreach (var row in secretServerReport.rows)
                    {
                        // Report columns are positional: 0 is the id, 1 is the name used for both
                        // Value and Display, 2 is the enabled flag, 3 is created and 4 is last
                        // modified. Changing the column order of the report SQL breaks this
                        // mapping.
                        var roleId = row[0];

                        var drRoleRow = _dataSet.Tables["Roles"].NewRow();
                        // Id is the DataTable primary key, so a repeated role id in the report
                        // makes Rows.Add throw, and Query reports an unknown report error.
                        drRoleRow["Id"] = roleId;
                        drRoleRow["Schemas"] = role.Schemas;
                        drRoleRow["Value"] = row[1];
                        drRoleRow[ScimConstants.Display] = row[1];
                        drRoleRow["Enabled"] = row[2];

                        _dataSet.Tables["Roles"].Rows.Add(drRoleRow);

                        var drmetaRow = _dataSet.Tables["Meta"].NewRow();
                        drmetaRow["RoleId"] = roleId;
                        drmetaRow["ResourceType"] = "Role";
                        drmetaRow["Created"] = row[3];
                        drmetaRow["LastModified"] = row[4];
                        // Both dates are marked UTC and converted to epoch seconds for the integer
                        // columns. An unparsable date makes Convert.ToDateTime throw, which ends
                        // the whole query.
                        drmetaRow["epochcreated"] = DateTimeUtils.ConvertDateTimetoUTCSecond(DateTime.SpecifyKind(Convert.ToDateTime(row[3]), DateTimeKind.Utc));
                        drmetaRow["epochlastModified"] = DateTimeUtils.ConvertDateTimetoUTCSecond(DateTime.SpecifyKind(Convert.ToDateTime(row[4]), DateTimeKind.Utc));
                        drmetaRow["Version"] = "1";
                        // Location is SCIMBaseUrl, then v2/roles/, then the numeric id; id 7 ends
                        // in v2/roles/7. ConvertDataSetTOListObject later passes it through
                        // CreateRefField.
                        drmetaRow["Location"] = this.SCIMBaseUrl + "v2/roles/" + roleId?.ToString();
                        _dataSet.Tables["Meta"].Rows.Add(drmetaRow);
                    }
                }
            }
            else
                return await SSUnKnownReportError();
            return _dataSet;
        }

        /// <summary>
        /// Create dataset and tables schema 
        /// </summary>
        /// <returns>dataset</returns>
        [NonAction]
        public DataSet CreateDataSet()
        {
            // Builds the in-memory shape that mirrors the two SQLite tables: Roles keyed by Id,
            // and Meta linked to it through RoleId.
            var _dataSet = new DataSet();

            var roleDataTable = new DataTable();
            var metaTable = new DataTable();

            roleDataTable.TableName = "Roles";
            metaTable.TableName = "Meta";

            // Id is stored as a string here, although the SQLite Roles.Id column is an integer.
            var keyCol = roleDataTable.Columns.Add("Id", typeof(System.String));

            // Make the id column the primary key column.
            roleDataTable.PrimaryKey = new DataColumn[] { keyCol };

            // Add data columns
            roleDataTable.Columns.Add("Schemas", typeof(System.String));
            roleDataTable.Columns.Add("Value", typeof(System.String));
            roleDataTable.Columns.Add("Display", typeof(System.String));
            roleDataTable.Columns.Add("Type", typeof(System.String));
            roleDataTable.Columns.Add("Enabled", typeof(System.String));

            _dataSet.Tables.Add(roleDataTable);

            // Add meta columns
            metaTable.Columns.Add("RoleId", typeof(System.String));
            metaTable.Columns.Add("ResourceType", typeof(System.String));
            metaTable.Columns.Add("Created", typeof(System.DateTime));
            metaTable.Columns.Add("LastModified", typeof(System.DateTime));
            metaTable.Columns.Add("location", typeof(System.String));
            metaTable.Columns.Add("Version", typeof(System.String));
            metaTable.Columns.Add("epochcreated", typeof(long));
            metaTable.Columns.Add("epochlastModified", typeof(long));
            _dataSet.Tables.Add(metaTable);

            //relation of roles table to meta table
            DataRelation relMeta;

            // Adding this relation also adds a foreign-key constraint. Each Meta row's RoleId must
            // already exist in Roles, which is why AddJSONToDataTable adds every role row before
            // its meta row.
            relMeta = new DataRelation("_relMeta", _dataSet.Tables["Roles"].Columns["Id"], _dataSet.Tables["Meta"].Columns["RoleId"]);
            _dataSet.Relations.Add(relMeta);

            return _dataSet;
        }

        /// <summary>
        /// Service that converts datatable to RoleExtension list
        /// </summary>
        /// <param name="dt">DataTable To covert</param>
        /// <returns>Role List</returns>
        [NonAction]
        private List<RoleExtension> ConvertDataSetTOListObject(DataTable dt)
        {
            // Rows come from a joined query, so one role could appear more than once. Only the
            // first row for each id is kept, found by scanning the list built so far.
            List<RoleExtension> resources = new List<RoleExtension>();

            foreach (DataRow dr in dt.Rows)
            {
                var role = new RoleExtension();

                if (resources.Count(x => x.Id == "urn:ietf:params:scim:schemas:2.0:Roles:" + Convert.ToString(dr["Id"])) == 0)
                {
                    // The bare numeric id from SQLite gets the roles urn prefix; row 3 becomes
                    // urn:ietf:params:scim:schemas:2.0:Roles:3.
                    role.Id = "urn:ietf:params:scim:schemas:2.0:Roles:" + Convert.ToString(dr["Id"]);
                    role.Value = Convert.ToString(dr["Value"]);
                    role.Display = Convert.ToString(dr["display"]);
                    // Convert.ToBoolean must accept the stored enabled value. A value it rejects
                    // throws, and Query reports that as a badly formatted filter.
                    role.Enabled = Convert.ToBoolean(dr["enabled"]);
                    // Lookups such as Meta.resourceType match the lower-case aliases of the
                    // temp-table query because DataRow column names resolve case-insensitively
                    // when there is no exact match.
                    role.Meta.ResourceType = Convert.ToString(dr["Meta.resourceType"]);
                    // A missing date stays null. A present date is marked UTC without shifting its
                    // clock value.
                    role.Meta.Created = (dr["Meta.created"] != DBNull.Value) ? (DateTime?)DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.created"]), DateTimeKind.Utc) : null;
                    role.Meta.LastModified = (dr["Meta.lastModified"] != DBNull.Value) ? (DateTime?)DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.lastModified"]), DateTimeKind.Utc) : null;
                    role.Meta.Location = new Uri(CreateRefField(Convert.ToString(dr["Meta.location"]), "urn:ietf:params:scim:schemas:2.0:Roles"));
                    role.Meta.Version = Convert.ToString(dr["Meta.version"]);
                    resources.Add(role);
                }
            }

            return resources;
        }


        /// <summary>
        /// Filter, sort and page the role data saved in SQLite
        /// </summary>
        /// <param name="options">ScimQueryOptions Object to get filter Params</param>
        /// <returns>ResourceExtension DataSet Filtered ResultSet from TempRoles Table</returns>
        [NonAction]
        private DataSet FilterDataFromSQLite(ScimQueryOptions options)
        {
            // Records receives the requested page, and TotalRecords receives the single count row
            // used for TotalResults.
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add("Records");
            dataSet.Tables.Add("TotalRecords");

            StringBuilder strQuery = new StringBuilder();
            // Query for creating a temp table to fetch data based on user inputs
            strQuery.Append("CREATE TABLE TempRoles AS " +
                " Select Roles.Id , Roles.schemas, Roles.value, Roles.display, Roles.enabled," +
                "Meta.RoleId as \"meta.RoleId\", " +
                "Meta.resourceType as \"meta.resourceType\", Meta.created as \"meta.created\", Meta.lastModified as \"meta.lastModified\", " +
                "Meta.location as \"meta.location\", " +
                "Meta.version as \"meta.version\" " +
                " from  Roles " +
                "left join Meta on Roles.ID=Meta.RoleId");
            // Condition for filter
            if (!String.IsNullOrEmpty(options.Filter))
            {
                // options.Filter is already the SQL text produced by ScimFilter and is appended as
                // it stands after where.
                strQuery.Append(" where " + options.Filter + " ");
            }

            // Condition to sort table
            if (!String.IsNullOrEmpty(options.SortBy) && Regex.IsMatch(options.SortBy, "^[\\w.\"]+$"))
            {
                strQuery.Append(" Order by " + options.SortBy);
                if (options.SortOrder == "descending")
                {
                    strQuery.Append(" COLLATE NOCASE DESC");
                }
                else
                {
                    strQuery.Append(" COLLATE NOCASE ASC");
                }
            }
            else
                strQuery.Append(" Order by " + ScimConstants.Display + " COLLATE NOCASE ASC ");

            // Select user data  based on condition like pagination and save in table [Records]
            strQuery.Append("; Select * from TempRoles T1 inner join " +
                "(Select distinct Id from TempRoles " +
                "LIMIT " + options.Count + " OFFSET " + $"({options.StartIndex}-1)) as T2 On T1.Id=T2.Id ");
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(strQuery.ToString(), sqlite_conn);
            // A single Fill runs both statements: it creates TempRoles from the filtered, ordered
            // join and loads the page into Records.
            adapter.Fill(dataSet.Tables["Records"]);

            // get Total count of filter data with Unique Id and save in [TotalRecords] table
            SQLiteDataAdapter adapterCount = new SQLiteDataAdapter("Select count( distinct Id) as Total from TempRoles; drop table TempRoles;", sqlite_conn);

            adapterCount.Fill(dataSet.Tables["TotalRecords"]);
            // The connection is closed here, before the finally block in Query checks it again.
            sqlite_conn.Close();
            return dataSet;
        }
        #endregion

        #region Role Helper Methods
        /// <summary>
        /// Filter Object with user requrested attributes
        /// </summary>
        /// <param name="data">Role Object</param>
        /// <param name="options">Role filter optios <see cref="ScimQueryOptions"/></param>
        /// <returns>Data with filtered fields</returns>
        [NonAction]
        public JToken IncludeAndExcludeFields(string data, ScimQueryOptions options)
        {
            //Default Case
            string[] include_field = new string[] { "id", "schemas", "value", "display", "enabled", "meta.resourcetype","meta.created", "meta.lastmodified", "meta.location", "meta.version" };
            // Starts from the full attribute list. A non-empty attributes option replaces that
            // list, then excludedAttributes removes entries. For example, attributes
            // id,meta.created with id excluded leaves meta.created.
            List<string> field_list = new List<string>(include_field);

            if (options.Attributes.Count > 0)
            {
                //Attribute field
                field_list = options.Attributes.ConvertAll(d => d.ToLower());
            }

            if (options.ExcludedAttributes.Count > 0)
            {
                //excludedAttribute field
                foreach (string field in options.ExcludedAttributes)
                {
                    field_list.Remove(field.ToLower());
                }

            }

            // From the final field list remove "meta." as the final object containing this fields has the prefix removed.
            List<string> includeFields = new List<string>();
            // Example: meta.lastmodified becomes lastmodified, which matches the key inside the
            // serialized meta object. Names without meta. pass through unchanged.
            foreach (string fieldNames in field_list)
            {
                if (fieldNames.Contains("meta."))
                    includeFields.Add(fieldNames.Split(new string[] { "meta." }, StringSplitOptions.None)[1]);
                else
                    includeFields.Add(fieldNames);
            }
            // The serialized role list is parsed again and passed to SerializeToMinimalJson
            // together with these names.
            return JToken.Parse(data).SerializeToMinimalJson(includeFields);
        }

        /// <summary>
        /// Every user is validated before any change. For replace, the assignments selected by path
        /// are removed, then the users' personal groups are added. The result is null on success or
        /// the first error.
        /// </summary>
        [NonAction]
        private async Task<object> RoleUsersPathOperations(List<Member> userList, string roleId, string operation, string path)
        {
            object errorResult;
            errorResult = await CheckUserActive(userList);
            if (errorResult != null)
                return errorResult;
            //if operation is replace we need to remove existing user role and add new user roles
            if (operation == "replace")
            {
                errorResult = await RemoveUsers(path, roleId);
                if (errorResult != null)
                    return errorResult;
            }
            //add the user role
            errorResult = await AddUsers(userList, roleId);
            if (errorResult != null)
                return errorResult;

            return null;
        }

        /// <summary>
        /// Only add and replace are handled; any other operation leaves the role unchanged and
        /// returns null. Replace removes the groups matched by path before adding, so if the add
        /// fails the removals stay in place.
        /// </summary>
        [NonAction]
        private async Task<object> RoleGroupsPathOperations(List<UserGroup> groupList, string roleId, string operation, string path)
        {
            object errorResult;
            switch (operation)
            {
                case "replace":
                    //since its replace remove existing group role and then add new group roles
                    errorResult = await RemoveGroups(path, roleId);
                    if (errorResult != null)
                        return errorResult;
                    //add new group role
                    errorResult = await AddGroups(groupList, roleId);
                    if (errorResult != null)
                        return errorResult;
                    break;
                case "add":
                    //add new group role
                    errorResult = await AddGroups(groupList, roleId);
                    if (errorResult != null)
                        return errorResult;
                    break;
            }

            return null;
        }


        /// <summary>
        /// Check whether the user exist and active to assign the role
        /// </summary>
        /// <param name="memberList">Users to check</param>
        /// <returns>Either error results or null</returns>
        [NonAction]
        private async Task<object> CheckUserActive(List<Member> memberList)
        {
            // Each member value must resolve through UniqueResource to a Users resource whose SS
            // record is enabled and not an application account. The first member that fails,
            // including on an SS error status, ends the scan with not-found for that value.
            foreach (Member member in memberList)
            {
                UniqueResource uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != ScimConstants.Users)
                {
                    return await ResourceNotFound(member.Value);
                }
                // One SS lookup per member, so a list of n users makes n GET requests before
                // anything changes.
                HttpResponseMessage httpResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + uniqueResourceUser.Id), await SSBaseUrl(), await PlatformBaseUrl());
                if (httpResponse.IsSuccessStatusCode)
                {
                    SecretServerUserRecord secretServerUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await httpResponse.Content.ReadAsStringAsync());
                    if (Convert.ToBoolean(secretServerUser.Enabled) && secretServerUser.IsApplicationAccount == false)
                        continue;
                    else
                        return await ResourceNotFound(member.Value);
                }
                else if (!httpResponse.IsSuccessStatusCode)
                    return await ResourceNotFound(member.Value);
            }



            return null;

        }
        [NonAction]
        private async Task<object> AddUsers(List<Member> userList, string roleId)
        {
            // Users are attached to a role through their personal groups. Each user is resolved to
            // that group, and all group ids are added in one PATCH.
            List<int> groupIdList = new List<int>();
            // The result is either a UserGroup list or an error result, which is why it is dynamic
            // and checked with is.
            dynamic userGroupList = await GetUsersPersonalGroup(userList);
            if (userGroupList is IActionResult)
                return userGroupList;

            foreach (object obj in (IEnumerable)userGroupList)
            {
                UserGroup groupObj = (UserGroup)obj;
                UniqueResource uniqueResourceGroup = UniqueResource.GetInstance(groupObj.Value);
                if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != ScimConstants.Groups)
                {
                    return await ResourceNotFound(groupObj.Value);
                }
                // The group value carries the SS_Group_Identifier prefix added in
                // GetUsersPersonalGroup and is resolved back to an id here. Convert.ToInt32
                // requires that id to be numeric.
                groupIdList.Add(Convert.ToInt32(uniqueResourceGroup.Id));
            }

            // Example body for personal groups 4 and 9: {"data":{"add":{"groupIds":[4,9]}}}. An
            // empty user list sends an empty array.
            string data = JsonConvert.SerializeObject(new
            {
                data = new
                {
                    add = new
                    {
                        groupIds = groupIdList.ToArray()
                    }
                }
            });
            //calling patch api to add user details to role 
            HttpResponseMessage httpResponse = await _httpClientHelper.PatchURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetRoleGroups, roleId)), data, await SSBaseUrl(), await PlatformBaseUrl());
            if (!httpResponse.IsSuccessStatusCode)
                return await SSErrorResponse(httpResponse);
            return null;

        }
        [NonAction]
        private async Task<object> RemoveUsers(string path, string roleId)
        {
            try
            {
                // Users are removed from a role by removing their personal groups. A path with no
                // bracket, dot or parenthesis removes every personal-group assignment of the role.
                ScimFilter scimfil = new ScimFilter();
                // The SCIM path is converted to filter text with its users. prefix removed, so the
                // remaining conditions refer to Member properties.
                string filterstring = scimfil.FormatStringSQLite(path).ToString().Replace("users.", "");
                object membershipResult;
                // Only the role's personal groups are fetched, because of the true flag. Each
                // group's membership is then read to find the user who owns it, and that user's
                // value is stored as UserId for the lookup below.
                membershipResult = await GetRoleAssignments(roleId, true);
                if (membershipResult is IActionResult)
                    return membershipResult;
                var roleAssignments = (membershipResult as List<RoleGroup>).ToList(); //list consist of groups assigned  to user
                var memberAssignments = new List<Member>(); //list consist of users assigned against a group
                foreach (var roleAssignment in roleAssignments)
                {
                    // One SS membership request per personal group. Any error result stops the
                    // removal before anything is changed.
                    membershipResult = await GetGroupMembership(roleAssignment.GroupId);
                    if (membershipResult is IActionResult)
                        return membershipResult;
                    memberAssignments.Add(membershipResult as Member);
                    roleAssignment.UserId = (membershipResult as Member).Value;
                }


                if (memberAssignments.Count() > 0)
                {
                    if (await scimfil.ContainsAny(path, "[", ".", "("))
                    {

                        // CreateMultivaluedObjQuery returns either a predicate string or an error
                        // result, and an error result is passed back unchanged.
                        var result = await CreateMultivaluedObjQuery(filterstring, path);
                        if (result is string)
                        {

                            // The predicate runs through System.Linq.Dynamic.Core over the Member
                            // list, so its field names must match Member properties. If nothing
                            // matches, the result is no target.
                            memberAssignments = memberAssignments.AsQueryable().Where(result as string).ToList();

                            if (memberAssignments.Count() == 0)
                                return await NoTarget(path, "");
                        }
                        else
                        {
                            return result;
                        }

                    }
                    // groupIdsToRemove is declared outside the loop, so each PATCH carries every
                    // id gathered so far. With users A and B, the second request lists both of
                    // their groups.
                    List<int> groupIdsToRemove = new List<int>();
                    foreach (var user in memberAssignments)
                    {

                        var roleAssignment = roleAssignments.FirstOrDefault(x => x.UserId == user.Value);
                        if (roleAssignment != null)
                        {
                            UniqueResource uniqueResourceGroup = UniqueResource.GetInstance(roleAssignment.GroupId);
                            if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != ScimConstants.Groups)
                            {
                                return await ResourceNotFound(roleAssignment.GroupId);
                            }
                            groupIdsToRemove.Add(Convert.ToInt32(uniqueResourceGroup.Id));
                        }

                        string data = JsonConvert.SerializeObject(new
                        {
                            data = new
                            {
                                remove = new
                                {
                                    groupIds = groupIdsToRemove.ToArray()
                                }
                            }
                        });
                        //calling patch api to remove user details to role 
                        HttpResponseMessage httpResponse = await _httpClientHelper.PatchURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetRoleGroups, roleId)), data, await SSBaseUrl(), await PlatformBaseUrl());
                        if (!httpResponse.IsSuccessStatusCode)
                            return await SSErrorResponse(httpResponse);
                    }
                }
                else if (await scimfil.ContainsAny(path, "[", ".", "("))
                    return await NoTarget(path, "");
                return null;
            }
            catch (Exception)
            {
                // Any exception in parsing, lookup or patching is reported as no target for the
                // original path.
                return await NoTarget(path, "");
            }

        }
        [NonAction]
        private async Task<object> AddGroups(List<UserGroup> groupList, string roleId)
        {
            List<int> groupIdList = new List<int>();
            // All group values are checked before the single PATCH, so one unknown group rejects
            // the whole list with no change. An empty list still sends a PATCH with no ids.
            foreach (UserGroup groupObj in groupList)
            {
                UniqueResource uniqueResourceGroup = UniqueResource.GetInstance(groupObj.Value);
                if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != ScimConstants.Groups)
                {
                    return await ResourceNotFound(groupObj.Value);
                }
                groupIdList.Add(Convert.ToInt32(uniqueResourceGroup.Id));
            }

            // Example body for groups 2 and 8: {"data":{"add":{"groupIds":[2,8]}}}.
            string data = JsonConvert.SerializeObject(new
            {
                data = new
                {
                    add = new
                    {
                        groupIds = groupIdList.ToArray()
                    }
                }
            });
            //calling patch api to add group details to role 
            HttpResponseMessage httpResponse = await _httpClientHelper.PatchURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetRoleGroups, roleId)), data, await SSBaseUrl(), await PlatformBaseUrl());
            if (!httpResponse.IsSuccessStatusCode)
            {
                return await SSErrorResponse(httpResponse);
            }
            return null;
        }

        [NonAction]
        private async Task<object> RemoveGroups(string path, string roleId)
        {
            try
            {
                // Mirrors RemoveUsers for the role's non-personal groups. The groups. prefix is
                // stripped from the filter text, and matching is done with dynamic LINQ over
                // UserGroup properties.
                ScimFilter scimfil = new ScimFilter();
                string filterstring = scimfil.FormatStringSQLite(path).ToString().Replace("groups.", "");
                object membershipResult;
                membershipResult = await GetRoleAssignments(roleId, false);
                if (membershipResult is IActionResult)
                    return membershipResult;
                var roleGroups = (membershipResult as List<RoleGroup>).ToList();
                var groupAssignments = new List<UserGroup>();
                foreach (var roleGroup in roleGroups)
                {

                    // Display is the lower-cased group name, so a filter on display compares
                    // against lower-case text. Value keeps the prefixed GroupId built by
                    // GetRoleAssignments.
                    UserGroup userGroup = new UserGroup
                    {
                        Display = roleGroup.Name.ToLowerInvariant(),
                        Value = roleGroup.GroupId,
                        Ref = new Uri(SCIMBaseUrl + ScimConstants.SS_URL.SCIM_GroupsDataUrl + roleGroup.GroupId)
                    };
                    groupAssignments.Add(userGroup);
                }


                if (groupAssignments.Count() > 0)
                {
                    if (await scimfil.ContainsAny(path, "[", ".", "("))
                    {
                        // A filtered path narrows the list with the predicate; if nothing is left,
                        // the result is no target.
                        var result = await CreateMultivaluedObjQuery(filterstring, path);
                        if (result is string)
                        {

                            groupAssignments = groupAssignments.AsQueryable().Where(result as string).ToList();

                            if (groupAssignments.Count() == 0)
                                return await NoTarget(path, "");
                        }
                        else
                        {
                            return result;
                        }

                    }
                    List<int> groupIdsToRemove = new List<int>();
                    // As in RemoveUsers, the id list grows across iterations, so each PATCH
                    // repeats the ids removed by the earlier requests.
                    foreach (var group in groupAssignments)
                    {
                        UniqueResource uniqueResourceGroup = UniqueResource.GetInstance(group.Value);
                        if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != ScimConstants.Groups)
                        {
                            return await ResourceNotFound(group.Value);
                        }
                        groupIdsToRemove.Add(Convert.ToInt32(uniqueResourceGroup.Id));
                        string data = JsonConvert.SerializeObject(new
                        {
                            data = new
                            {
                                remove = new
                                {
                                    groupIds = groupIdsToRemove.ToArray()
                                }
                            }
                        });
                        //calling patch api to remove group details from role 
                        HttpResponseMessage httpResponse = await _httpClientHelper.PatchURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetRoleGroups, roleId)), data, await SSBaseUrl(), await PlatformBaseUrl());
                        if (!httpResponse.IsSuccessStatusCode)
                            return await SSErrorResponse(httpResponse);
                    }
                }
                else if (await scimfil.ContainsAny(path, "[", ".", "("))
                    return await NoTarget(path, "");
                return null;
            }
            catch
            {
                // The bare catch turns any failure, including a non-numeric group id, into no
                // target for the path.
                return await NoTarget(path, "");
            }
        }
        [NonAction]
        private async Task<object> GetRoleAssignments(string roleId, bool isPersonalGroup)
        {
            // Returns the role's groups selected by their Personal flag: true yields users'
            // personal groups, false yields ordinary groups. Each GroupId gets the
            // SS_Group_Identifier prefix, which UniqueResource.GetInstance resolves later.
            List<RoleGroup> roleGroups = new List<RoleGroup>();

            //fetch groups of the role and their details
            HttpResponseMessage httpResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetRoleGroups, roleId)), await SSBaseUrl(), await PlatformBaseUrl());
            if (httpResponse.IsSuccessStatusCode)
            {
                SecretServerRoleGroupsSummaryRequestResponse secretServerRoleGroupsSummaryRequestResponse = JsonConvert.DeserializeObject<SecretServerRoleGroupsSummaryRequestResponse>(await httpResponse.Content.ReadAsStringAsync());
                // Only groups whose Personal flag equals isPersonalGroup are kept. On an SS error
                // the method returns an error result instead of a list.
                foreach (var group in secretServerRoleGroupsSummaryRequestResponse.RoleGroups.Where(x => x.Personal == isPersonalGroup))
                {

                    RoleGroup roleGroup = new RoleGroup
                    {
                        Personal = group.Personal,
                        GroupId = ScimConstants.SS_URL.SS_Group_Identifier + Convert.ToString(group.GroupId),
                        DisplayName = group.DisplayName,
                        Enabled = group.Enabled,
                        Name = group.Name
                    };
                    roleGroups.Add(roleGroup);
                }
                return roleGroups;

            }
            else
            {
                return await SSErrorResponse(httpResponse);
            }
        }
        [NonAction]
        private async Task<object> GetUsersPersonalGroup(List<Member> users)
        {
            // Resolves each SCIM user to their SS personal group. Any unknown user or failed
            // lookup aborts with an error result, and no partial list is returned.
            List<UserGroup> userGroups = new List<UserGroup>();
            foreach (Member member in users)
            {
                UniqueResource uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != ScimConstants.Users)
                {
                    return await ResourceNotFound(member.Value);
                }
                HttpResponseMessage httpResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + uniqueResourceUser.Id), await SSBaseUrl(), await PlatformBaseUrl());
                if (httpResponse.IsSuccessStatusCode)
                {
                    SecretServerUserRecord secretServerUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await httpResponse.Content.ReadAsStringAsync());
                    UserGroup userGroup = new UserGroup
                    {
                        Display = "GROUP_FOR_" + secretServerUser.UserName,
                        Value = ScimConstants.SS_URL.SS_Group_Identifier + secretServerUser.PersonalGroupId,
                        Ref = new Uri(SCIMBaseUrl + ScimConstants.SS_URL.SCIM_GroupsDataUrl + ScimConstants.SS_URL.SS_Group_Identifier + secretServerUser.PersonalGroupId)
                    };
                    userGroups.Add(userGroup);
                }
                else
                    return await SSErrorResponse(httpResponse);
            }

            return userGroups;


        }

        [NonAction]
        private async Task<object> GetGroupMembership(string groupId)
        {
            // The group id must resolve to a Groups resource before its membership is requested.
            // Otherwise the result is not-found for the id.
            UniqueResource uniqueResourceGroup = UniqueResource.GetInstance(groupId);
            if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != ScimConstants.Groups)
            {
                return await ResourceNotFound(groupId);
            }
            HttpResponseMessage httpResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GetGroupMembership, uniqueResourceGroup.Id)), await SSBaseUrl(), await PlatformBaseUrl());
            if (httpResponse.IsSuccessStatusCode)
            {
                SecretServerGroupMembershipResponse secretServerGroupMembership = JsonConvert.DeserializeObject<SecretServerGroupMembershipResponse>(await httpResponse.Content.ReadAsStringAsync());
                // Only the first membership record is read and turned into a Member. An empty
                // record list makes FirstOrDefault return null, the property access then throws,
                // and RemoveUsers reports no target.
                Member member = new Member
                {
                    Display = secretServerGroupMembership.Records.FirstOrDefault().UserName,
                    Value = ScimConstants.SS_URL.SS_User_Identifier + secretServerGroupMembership.Records.FirstOrDefault().UserId.ToString(),
                    Ref = new Uri(SCIMBaseUrl + ScimConstants.SS_URL.SCIM_UsersDataUrl + ScimConstants.SS_URL.SS_User_Identifier + secretServerGroupMembership.Records.FirstOrDefault().UserId.ToString())
                };
                return member;


            }
            else
                return await SSErrorResponse(httpResponse);
        }

        /// <summary>
        /// Create SCIM format Role
        /// </summary>
        /// <param name="secretServerRole">Role Object from SS</param>
        /// <returns>SCIM Role Object</returns>
        [NonAction]
        private async Task<RoleExtension> CreateSCIMRole(SecretServerRole secretServerRole)
        {
            RoleExtension scimRole = new RoleExtension();
            // The numeric SS id gets the roles urn prefix, and Name fills both Value and Display.
            scimRole.Id = "urn:ietf:params:scim:schemas:2.0:Roles:" + secretServerRole.Id.ToString();
            scimRole.Value = secretServerRole.Name;
            scimRole.Display = secretServerRole.Name;
            scimRole.Enabled = secretServerRole.Enabled;
            scimRole.Meta.ResourceType = "Role";
            // Dates pass through RemoveSeconds with TicksPerSecond and are then marked UTC.
            scimRole.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerRole.Created), TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            // LastModified is also taken from secretServerRole.Created, so both meta dates are
            // equal in single-role responses.
            scimRole.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerRole.Created), TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            // Location embeds the full urn id; role 5 gives SCIMBaseUrl +
            // v2/roles/urn:ietf:params:scim:schemas:2.0:Roles:5. The list path uses the bare
            // number instead.
            scimRole.Meta.Location = new Uri(SCIMBaseUrl + "v2/roles/" + scimRole.Id);
            scimRole.Meta.Version = "1";
            return await Task.FromResult(scimRole);
        }

        #endregion
    }
}
