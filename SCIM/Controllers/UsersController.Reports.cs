/*
 * Builds an in-memory DataSet of SCIM user data from up to three Secret Server reports (users,
 * their groups and, when configured, their roles) and creates the SQLite schema those users are
 * stored in. For each report, CreateReport is called with SQL text read from a file, and its
 * result is either returned at once as an IActionResult or used as the report id. That id is then
 * POSTed to the report execution endpoint, and the JSON rows that come back are mapped by column
 * position into the named DataSet tables. Any failed POST is logged and ends the build with
 * SSUnKnownReportError, so the caller gets either a complete DataSet or an error result, never a
 * partial one. CreateSQLiteTable runs one multi-statement script on a new connection and leaves
 * that connection open in sqlite_conn.
 */
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using SCIM.Helpers;
using System.Net;
using Newtonsoft.Json;
using SecretServer.Model;
using System.Data;
using System.Data.SQLite;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SCIM.Models.Users;
using SCIM.Models;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using static System.Net.Mime.MediaTypeNames;

namespace SCIM.Controllers
{
    public partial class UsersController : BaseController
    {
        /// <summary>
        /// NonAction keeps MVC from routing this public method as an endpoint. The dynamic return
        /// is either an IActionResult on failure or the filled DataSet on success, so callers must
        /// test its type.
        /// </summary>
        [NonAction]
        public async Task<dynamic> AddJSONToDataTable()
        {
            HttpResponseMessage responseMessage = null;

            // result is reused for all three CreateReport calls, and each time it holds either an
            // IActionResult or a value whose string form is the report id.
            dynamic result = null;

            // The SQL is read synchronously from a file under ContentRootPath, so a missing file
            // throws here instead of producing an error result.
            result = await CreateReport(ScimConstants.SS_URL.SS_Report_All_User, ScimConstants.SS_URL.SS_UserCategoryID
                                        , System.IO.File.ReadAllText(System.IO.Path.Combine(ScimConstants.ContentRootPath, @"SqlQuery/SS_Report_ALL_User.sql"))
                                        , ScimConstants.SS_URL.SS_Report_All_User);

            // An IActionResult from CreateReport is passed back unchanged, which ends the method
            // before any DataSet is built.
            if (result is IActionResult)
            {

                return result;
            }
            // Add User Activity Report body
            Dictionary<string, string> body = new Dictionary<string, string>();
            // The report id goes in a string dictionary posted through PostURI, unlike the groups
            // call below, which sends serialized JSON.
            body.Add("id", Convert.ToString(result));

            // Execute POST request
            responseMessage = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());

            // Every table name indexed below must exist in the DataSet from CreateDataSet.
            // Otherwise Tables[name] is null and NewRow throws.
            DataSet _dataSet = CreateDataSet();
            if (responseMessage.IsSuccessStatusCode)
            {
                //read response content
                SecretServerReportUserActivity _userDataJSON = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await responseMessage.Content.ReadAsStringAsync());

                // An empty row set leaves the user tables empty, but the method still goes on to
                // the groups report.
                if (_userDataJSON.rows.Count() > 0)
                {
                    EnterpriseUserExtension _enterpriseUserExtension = new EnterpriseUserExtension();

                    // Each row is a positional list whose column order is set by the SQL file.
                    // Index 0 is the id, 1 the user name, 2 the display name, 4 created, 5 email,
                    // 6 last modified, 7 active, and 8 and 9 the linked source and native
                    // identifier. Index 3 is not read.
                    foreach (List<object> rows in _userDataJSON.rows)
                    {
                        object userId = rows[0];

                        DataRow _dataRow = _dataSet.Tables["Users"].NewRow();
                        _dataRow["Id"] = userId;
                        // The same EnterpriseUserExtension instance supplies the Schema value for
                        // every user row.
                        _dataRow["Schema"] = _enterpriseUserExtension.Schemas;
                        _dataRow["UserName"] = rows[1];
                        _dataRow["DisplayName"] = rows[2];
                        _dataRow["Active"] = rows[7];
                        // profileUrl is built from the user name, while the Meta location below
                        // uses the numeric id. For example, user name jdoe gives SCIMBaseUrl
                        // followed by "v2/users/jdoe".
                        _dataRow["profileUrl"] = SCIMBaseUrl + "v2/users/" + rows[1];
                        _dataSet.Tables["Users"].Rows.Add(_dataRow);

                        // An email row is added only when the email column is non-null. An empty
                        // string still gets a row, and Primary is stored as the string "true".
                        if (rows[5] != null)
                        {
                            //for emails
                            DataRow _dataRowEmails = _dataSet.Tables["Emails"].NewRow();
                            _dataRowEmails["UserId"] = userId;
                            _dataRowEmails["Value"] = rows[5];
                            _dataRowEmails["Type"] = "work";
                            _dataRowEmails["Primary"] = "true";
                            _dataSet.Tables["Emails"].Rows.Add(_dataRowEmails);
                        }
                        // Convert.ToString turns null into an empty string, so a linked-object row
                        // is written only when both source and native identifier are present and
                        // non-empty.
                        if (!(string.IsNullOrEmpty(Convert.ToString(rows[8])) || string.IsNullOrEmpty(Convert.ToString(rows[9]))))
                        {
                            //For LinkedObject
                            DataRow _dataRowLinkedObject = _dataSet.Tables["LinkedObject"].NewRow();
                            _dataRowLinkedObject["UserId"] = userId;
                            _dataRowLinkedObject["source"] = rows[8];
                            _dataRowLinkedObject["nativeIdentifier"] = rows[9];
                            _dataSet.Tables["LinkedObject"].Rows.Add(_dataRowLinkedObject);
                        }
                        DataRow _dataRowMeta = _dataSet.Tables["Meta"].NewRow();
                        _dataRowMeta["UserId"] = userId;
                        // SpecifyKind only tags the parsed value as UTC and does not shift it, so
                        // the report's timestamps are assumed to already be UTC.
                        _dataRowMeta["created"] = DateTime.SpecifyKind(Convert.ToDateTime(rows[4]), DateTimeKind.Utc);
                        // When the last-modified column is null, the created value is used
                        // instead. A user never modified therefore shows lastModified equal to
                        // created.
                        _dataRowMeta["lastModified"] = DateTime.SpecifyKind(Convert.ToDateTime(rows[6] ?? rows[4]), DateTimeKind.Utc);
                        // The epoch columns repeat the same two timestamps in numeric form through
                        // DateTimeUtils. This lets them be compared numerically instead of as
                        // text.
                        _dataRowMeta["epochcreated"] = DateTimeUtils.ConvertDateTimetoUTCSecond(DateTime.SpecifyKind(Convert.ToDateTime(rows[4]), DateTimeKind.Utc));
                        _dataRowMeta["epochlastModified"] = DateTimeUtils.ConvertDateTimetoUTCSecond(DateTime.SpecifyKind(Convert.ToDateTime(rows[6] ?? rows[4]), DateTimeKind.Utc));
                        _dataRowMeta["resourceType"] = "User";
                        _dataRowMeta["version"] = "1";
                        // The null-conditional call turns a null id into an empty suffix rather
                        // than throwing.
                        _dataRowMeta["location"] = SCIMBaseUrl + "v2/users/" + userId?.ToString();
                        _dataSet.Tables["Meta"].Rows.Add(_dataRowMeta);

                        //for schemas
                        DataRow _dataRowSchemas = _dataSet.Tables["schemas"].NewRow();
                        _dataRowSchemas["UserId"] = userId;
                        _dataRowSchemas["schemas"] = "urn:ietf:params:scim:schemas:core:2.0:User";
                        _dataSet.Tables["schemas"].Rows.Add(_dataRowSchemas);

                        DataRow _dataRowSchemasEnterprise = _dataSet.Tables["schemas"].NewRow();
                        _dataRowSchemasEnterprise["UserId"] = userId;
                        _dataRowSchemasEnterprise["schemas"] = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User";
                        _dataSet.Tables["schemas"].Rows.Add(_dataRowSchemasEnterprise);
                    }
                }
            }
            else
            {
                // Log the error
                string strlogContent = responseMessage.Content != null ? await responseMessage.Content.ReadAsStringAsync() : responseMessage.StatusCode.ToString() + " Method: UserController => AddJSONToDataTable => ExecuteGetUsersReport";

                // The error is recorded as BadRequest whatever status the server returned, and the
                // partly filled DataSet is discarded.
                await LogManager.Add(strlogContent, HttpStatusCode.BadRequest, null);
                return await SSUnKnownReportError();
            }

            // The groups report has its own SQL file and category id. Its result is handled the
            // same way as the users report.
            result = await CreateReport(ScimConstants.SS_URL.SS_Report_All_User_Groups, ScimConstants.SS_URL.SS_GroupCategoryID
                                        , System.IO.File.ReadAllText(System.IO.Path.Combine(ScimConstants.ContentRootPath, @"SqlQuery/SS_Rerport_All_User_Groups.sql"))
                                        , ScimConstants.SS_URL.SS_Report_All_User);

            if (result is IActionResult)
            {

                return result;
            }

            // Clearing responseMessage keeps a later failure from reading the earlier users
            // response.
            responseMessage = null;
            // Add User Activity Report body
            Dictionary<string, object> bodyUserGroup = new Dictionary<string, object>();
            // The body is typed as an object dictionary because, besides the id, it carries a
            // parameters array.
            bodyUserGroup.Add("id", Convert.ToString(result));
#pragma warning disable CS0618 // Type or member is obsolete
            bodyUserGroup.Add("parameters", new ReportParameter<string, int>[] { new ReportParameter<string, int>("USER", 0) });
#pragma warning restore CS0618 // Type or member is obsolete
            // Execute POST request
            responseMessage = await _httpClientHelper.PostJSONURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), Newtonsoft.Json.JsonConvert.SerializeObject(bodyUserGroup), await SSBaseUrl(), await PlatformBaseUrl());

            if (responseMessage.IsSuccessStatusCode)
            {
                // Group rows are also positional: 0 is the user id, 1 the group display name and 2
                // the group value. They are not checked against the Users table rows.
                SecretServerReportUserActivity _usergroupJSON = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await responseMessage.Content.ReadAsStringAsync());
                if (_usergroupJSON.rows.Count() > 0)
                {
                    foreach (List<object> rows in _usergroupJSON.rows)
                    {
                        DataRow _dataRow = _dataSet.Tables["Groups"].NewRow();
                        _dataRow["UserId"] = rows[0];
                        _dataRow["Display"] = rows[1];
                        _dataRow["Value"] = rows[2];
                        // $ref is built from the group value, so a null value yields a link ending
                        // in "v2/groups/".
                        _dataRow["$ref"] = SCIMBaseUrl + "v2/groups/" + rows[2]?.ToString();
                        _dataSet.Tables["Groups"].Rows.Add(_dataRow);
                    }
                }

            }
            else
            {
                // Log the error
                string strlogContent = responseMessage.Content != null ? await responseMessage.Content.ReadAsStringAsync() : responseMessage.StatusCode.ToString() + " Method: UserController => AddJSONToDataTable => ExecuteGetAllUserGroupsReport";

                await LogManager.Add(strlogContent, HttpStatusCode.BadRequest, null);
                return await SSUnKnownReportError();
            }
            // When Fetch_User_Roles is off, the Roles table stays empty and no third report is
            // created.
            if (_configManager.Fetch_User_Roles)
            {
                result = await CreateReport(ScimConstants.SS_URL.SS_Report_All_User_Roles, ScimConstants.SS_URL.SS_RoleCategoryID
                                        , System.IO.File.ReadAllText(System.IO.Path.Combine(ScimConstants.ContentRootPath, @"SqlQuery/SS_Rerport_All_User_Roles.sql"))
                                        , ScimConstants.SS_URL.SS_Report_All_User);

                if (result is IActionResult)
                {

                    return result;
                }

                responseMessage = null;
                // Add User Activity Report body
                Dictionary<string, string> bodyUserRoles = new Dictionary<string, string>();
                // Unlike the groups call, the roles call sends no parameters, only the report id
                // as a string dictionary.
                bodyUserRoles.Add("id", Convert.ToString(result));

                // Execute POST request
                responseMessage = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), bodyUserRoles, await SSBaseUrl(), await PlatformBaseUrl());

                if (responseMessage.IsSuccessStatusCode)
                {
                    SecretServerReportUserActivity _UserRolesJSON = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await responseMessage.Content.ReadAsStringAsync());
                    if (_UserRolesJSON.rows.Count() > 0)
                    {
                        foreach (List<object> rows in _UserRolesJSON.rows)
                        {
                            // Role rows use the same positions as group rows: user id, display
                            // name, then value, which also forms the v2/roles link.
                            DataRow _dataRow = _dataSet.Tables["Roles"].NewRow();
                            _dataRow["UserId"] = rows[0];
                            _dataRow["Display"] = rows[1];
                            _dataRow["Value"] = rows[2];
                            _dataRow["$ref"] = SCIMBaseUrl + "v2/roles/" + rows[2]?.ToString();
                            _dataSet.Tables["Roles"].Rows.Add(_dataRow);
                        }
                    }

                }
                else
                {
                    // Log the error
                    string strlogContent = responseMessage.Content != null ? await responseMessage.Content.ReadAsStringAsync() : responseMessage.StatusCode.ToString() + " Method: UserController => AddJSONToDataTable => ExecuteGetUsersRolesReport";

                    await LogManager.Add(strlogContent, HttpStatusCode.BadRequest, null);
                    return await SSUnKnownReportError();
                }
            }
            // Reaching this point means every report that ran succeeded. Tables whose report
            // returned no rows are present but empty.
            return _dataSet;
        }

        /// <summary>
        /// Creates every user-related table in one script on a new connection. It has no IF NOT
        /// EXISTS, so it requires that none of these tables exist yet, or ExecuteNonQuery throws.
        /// </summary>
        [NonAction]
        private void CreateSQLiteTable()
        {
            // Users.Id is an INTEGER primary key, and every child table links back through UserId.
            // COLLATE NOCASE on the text columns makes equality and sorting case-insensitive. The
            // SQLite table is Primaryfield while the DataSet Emails table uses Primary, so copying
            // between them must map that column by hand.
            string sql = "create table Users (Id INTEGER primary key," +
                            "ExternalId TEXT  COLLATE NOCASE, " +// Add collate no case for insensative case search
                            "UserName TEXT COLLATE NOCASE, " +
                            "schema TEXT COLLATE NOCASE, " +
                            "DisplayName TEXT COLLATE NOCASE, " +
                            "NickName TEXT COLLATE NOCASE, " +
                            "ProfileUrl TEXT COLLATE NOCASE, " +
                            "UserType TEXT COLLATE NOCASE, " +
                            "PreferredLanguage TEXT COLLATE NOCASE, " +
                            "Active TEXT COLLATE NOCASE, " +
                            "Password TEXT COLLATE NOCASE," +
                            "Title TEXT COLLATE NOCASE," +
                            "Locale TEXT COLLATE NOCASE,Timezone TEXT);" +
                "create table Name(UserId INTEGER , " +
                                    "formatted TEXT COLLATE NOCASE, " +
                                    "familyName TEXT COLLATE NOCASE, " +
                                    "givenName TEXT COLLATE NOCASE, " +
                                    "middleName TEXT COLLATE NOCASE, " +
                                    "honorificPrefix TEXT COLLATE NOCASE, " +
                                    "honorificSuffix TEXT COLLATE NOCASE, " +
                           "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table Meta(UserId INTEGER , " +
                        "resourceType  TEXT COLLATE NOCASE, " +
                        "created  TEXT  COLLATE NOCASE, " +
                        "lastModified TEXT  COLLATE NOCASE, " +
                        "location  TEXT COLLATE NOCASE, " +
                        "version  TEXT COLLATE NOCASE,"
                        + "epochcreated INTEGER ,"
                        + "epochlastModified INTEGER, "
                        +
                                "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table Emails(UserId INTEGER , " +
                        "Type TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER  DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table Addresses(UserId INTEGER , " +
                        "Type TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "StreetAddress TEXT COLLATE NOCASE, " +
                        "Locality TEXT COLLATE NOCASE, " +
                        "Region TEXT COLLATE NOCASE, " +
                        "PostalCode TEXT COLLATE NOCASE, " +
                        "Country TEXT COLLATE NOCASE, " +
                        "Formatted TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table PhoneNumbers(UserId INTEGER , " +
                        "Type  TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table Ims(UserId INTEGER, " +
                        "Type  TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table Photos(UserId INTEGER , " +
                        "Type  TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table Groups(UserId INTEGER , " +
                        "Type  TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table X509Certificates(UserId INTEGER, " +
                        "Type  TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table EnterpriseUser(UserId INTEGER, " +
                        "employeeNumber TEXT COLLATE NOCASE, " +
                        "costCenter TEXT COLLATE NOCASE, " +
                        "organization TEXT COLLATE NOCASE, " +
                        "division TEXT COLLATE NOCASE, " +
                        "department TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table LinkedObject(UserId INTEGER, " +
                        "source TEXT  COLLATE NOCASE, " +
                        "nativeIdentifier TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                "create table manager(UserId INTEGER, " +
                         "Display TEXT COLLATE NOCASE, " +
                         "Value TEXT COLLATE NOCASE, " +
                         "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                 "create table schemas(UserId INTEGER, " +
                         "schemas TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));" +
                 "create table Roles(UserId INTEGER , " +
                        "Type  TEXT COLLATE NOCASE, " +
                        "Primaryfield INTEGER DEFAULT 0 COLLATE NOCASE, " +
                        "Display TEXT COLLATE NOCASE, " +
                        "Value TEXT COLLATE NOCASE, " +
                        "ref TEXT COLLATE NOCASE, " +
                        "FOREIGN KEY(UserId) REFERENCES Users(Id));";
            // The new connection is kept in the sqlite_conn field and stays open after this method
            // returns. Closing or disposing it is left to other code, and any connection
            // previously held in the field is replaced.
            sqlite_conn = new SQLiteConnection(GetConnectionString());

            sqlite_conn.Open();

            SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();

            sqlite_cmd.CommandText = sql;

            // All CREATE TABLE statements run in a single ExecuteNonQuery call, one after another
            // in script order.
            sqlite_cmd.ExecuteNonQuery();
        }
    }
}
