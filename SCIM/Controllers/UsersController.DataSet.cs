/*
 * Builds the in-memory table layout for a SCIM user, and fetches a user's groups, domain link and
 * roles from the Secret Server web API, mapping the returned rows into SCIM objects. CreateDataSet
 * returns an empty DataSet whose Users table is keyed by Id, with every other table tied back to
 * it through a UserId relation. The three fetch helpers share one path: build a URL from SSBaseUrl
 * and a constant path, and send it through _httpClientHelper together with SSBaseUrl and
 * PlatformBaseUrl. On success they deserialize the body; otherwise they return whatever
 * SSErrorResponse yields. Because they return dynamic or object, a caller must test the result
 * before treating it as a list or a Link.
 */
#pragma warning disable CS8629 // Nullable value type may be null.
using System;
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using SCIM.Models;
using System.Security.Principal;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.Net.Security;
using Microsoft.Extensions.Hosting;
using System.Data.SQLite;
using System.Data;
using Microsoft.AspNetCore.Connections;
using Microsoft.Win32;
using System.Web;
using Newtonsoft.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using SCIM.Helpers;
using SCIM.Models.Users;
using SCIM.Querying;
using SecretServer.Model;
using System.Reflection;

namespace SCIM.Controllers
{
    /// <summary>
    /// Users controller to supports /Users REST APIs
    /// </summary>
    public partial class UsersController : BaseController
    {

        /// <summary>
        /// Creates an empty DataSet of fifteen tables: Users plus fourteen child tables, each with
        /// a UserId column joined to Users.Id by a DataRelation. That DataRelation constructor also
        /// creates constraints, so each relation puts a foreign key on its child table. Deleting a
        /// Users row then cascades to its child rows, and while constraints are enforced, a child
        /// row whose non-null UserId matches no user is rejected. No rows are added here; callers
        /// fill the tables.
        /// </summary>
        [NonAction]
        public DataSet CreateDataSet()
        {
            DataSet dataSet = new DataSet();

            // user table
            DataTable userTable = new DataTable();
            DataTable nameTable = new DataTable();
            DataTable metaTable = new DataTable();
            DataTable emailTable = new DataTable();
            DataTable addressTable = new DataTable();
            DataTable phoneNumberTable = new DataTable();
            DataTable imTable = new DataTable();
            DataTable photoTable = new DataTable();
            DataTable groupListTable = new DataTable();
            DataTable x509CertificateTable = new DataTable();
            DataTable EnterpriseUserTable = new DataTable();
            DataTable linkedObjectTable = new DataTable();
            DataTable managerTable = new DataTable();
            DataTable schemaTable = new DataTable();
            DataTable roleTable = new DataTable();

            // These names are the keys the relation code below looks up through
            // dataSet.Tables[...], so renaming a table here means renaming it in those lookups
            // too.
            userTable.TableName = "Users";
            nameTable.TableName = "Name";
            metaTable.TableName = "Meta";
            emailTable.TableName = "Emails";
            addressTable.TableName = "Addresses";
            phoneNumberTable.TableName = "PhoneNumbers";
            imTable.TableName = "Ims";
            photoTable.TableName = "Photos";
            groupListTable.TableName = "Groups";
            x509CertificateTable.TableName = "X509Certificates";
            EnterpriseUserTable.TableName = "EnterpriseUser";
            linkedObjectTable.TableName = "LinkedObject";
            managerTable.TableName = "manager";
            schemaTable.TableName = "schemas";
            roleTable.TableName = "Roles";

            // Users table
            DataColumn id = userTable.Columns.Add("Id", typeof(string));
            // Making Id the primary key rejects a second user row with the same Id or a null Id.
            // It enables Rows.Find by Id and gives every relation below the unique parent column
            // it needs.
            userTable.PrimaryKey = new DataColumn[] { id };
            userTable.Columns.Add("ExternalId", typeof(string));
            userTable.Columns.Add("UserName", typeof(string));
            userTable.Columns.Add("schema", typeof(string));
            userTable.Columns.Add("DisplayName", typeof(string));
            userTable.Columns.Add("NickName", typeof(string));
            userTable.Columns.Add("ProfileUrl", typeof(string));
            userTable.Columns.Add("UserType", typeof(string));
            userTable.Columns.Add("PreferredLanguage", typeof(string));
            userTable.Columns.Add("Active", typeof(string));
            userTable.Columns.Add("Password", typeof(string));

            userTable.Columns.Add("Title", typeof(string));
            userTable.Columns.Add("Locale", typeof(string));
            userTable.Columns.Add("Timezone", typeof(string));
            // Users must be in the DataSet before any relation is built, because every relation
            // finds its parent column through dataSet.Tables["Users"]. Likewise, each child table
            // is added just before its own relation.
            dataSet.Tables.Add(userTable);

            //Name table

            //Foreign key columns
            nameTable.Columns.Add("UserId", typeof(string));
            nameTable.Columns.Add("formatted", typeof(string));
            nameTable.Columns.Add("familyName", typeof(string));
            nameTable.Columns.Add("givenName", typeof(string));
            nameTable.Columns.Add("middleName", typeof(string));
            nameTable.Columns.Add("honorificPrefix", typeof(string));
            nameTable.Columns.Add("honorificSuffix", typeof(string));
            dataSet.Tables.Add(nameTable);

            // First of fourteen relations of the same shape, one per child table. Each relation
            // needs its own name, because adding a relation whose name is already in
            // dataSet.Relations throws.
            DataRelation drNameUsers = new DataRelation("_relName", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Name"].Columns["UserId"]);
            dataSet.Relations.Add(drNameUsers);


            // Meta Table
            metaTable.Columns.Add("UserId", typeof(string));
            metaTable.Columns.Add("resourceType", typeof(string));
            // Times are held both as DateTime here and as long values in the epoch columns below;
            // nothing in this method keeps the two in step.
            metaTable.Columns.Add("created", typeof(DateTime));
            metaTable.Columns.Add("lastModified", typeof(DateTime));
            metaTable.Columns.Add("location", typeof(string));
            metaTable.Columns.Add("version", typeof(string));
            metaTable.Columns.Add("epochcreated", typeof(long));
            metaTable.Columns.Add("epochlastModified", typeof(long));
            dataSet.Tables.Add(metaTable);

            // when the UerId gets deleted, the Meta should get deleted. That's why we need data relation and constrain fields
            DataRelation drMetaUsers = new DataRelation("_relMeta", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Meta"].Columns["UserId"]);
            dataSet.Relations.Add(drMetaUsers);

            // Email table
            emailTable.Columns.Add("UserId", typeof(string));
            emailTable.Columns.Add("Type", typeof(string));
            emailTable.Columns.Add("Primary", typeof(bool));
            emailTable.Columns.Add("Display", typeof(string));
            emailTable.Columns.Add("Value", typeof(string));
            emailTable.Columns.Add("$ref", typeof(string));
            // Defaulting Primary to false means a row added without this value reads false instead
            // of DBNull, so casting it to bool does not throw. Every table below that has a
            // Primary column does the same.
            emailTable.Columns["Primary"].DefaultValue = false;

            dataSet.Tables.Add(emailTable);

            // when the UserId gets deleted, the emails should also get deleted. That's why we need data relation and constrain fields
            DataRelation drEmailsUsers = new DataRelation("relEmail", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Emails"].Columns["UserId"]);
            dataSet.Relations.Add(drEmailsUsers);

            // Address table
            addressTable.Columns.Add("UserId", typeof(string));
            addressTable.Columns.Add("Type", typeof(string));
            addressTable.Columns.Add("Primary", typeof(bool));
            addressTable.Columns["Primary"].DefaultValue = false;
            addressTable.Columns.Add("Display", typeof(string));
            addressTable.Columns.Add("Value", typeof(string));
            addressTable.Columns.Add("$ref", typeof(string));
            // Besides the shared Type, Primary, Display, Value and $ref columns, addresses carry
            // the structured parts of a postal address and a formatted form.
            addressTable.Columns.Add("StreetAddress", typeof(string));
            addressTable.Columns.Add("Locality", typeof(string));
            addressTable.Columns.Add("Region", typeof(string));
            addressTable.Columns.Add("PostalCode", typeof(string));
            addressTable.Columns.Add("Country", typeof(string));
            addressTable.Columns.Add("Formatted", typeof(string));

            dataSet.Tables.Add(addressTable);

            // when the UserId gets deleted, the Address should get deleted. That's why we need data relation and constrain fields
            DataRelation drAddressUsers = new DataRelation("relMailingAddress", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Addresses"].Columns["UserId"]);
            dataSet.Relations.Add(drAddressUsers);

            // PhoneNumber table
            phoneNumberTable.Columns.Add("UserId", typeof(string));
            phoneNumberTable.Columns.Add("Type", typeof(string));
            phoneNumberTable.Columns.Add("Primary", typeof(bool));
            phoneNumberTable.Columns["Primary"].DefaultValue = false;
            phoneNumberTable.Columns.Add("Display", typeof(string));
            phoneNumberTable.Columns.Add("Value", typeof(string));
            phoneNumberTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(phoneNumberTable);

            // when the UserId gets deleted, the phoneNumbers should get deleted. That's why we need data relation and constrain fields
            DataRelation drPhoneNumberUsers = new DataRelation("relPhoneNumber", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["PhoneNumbers"].Columns["UserId"]);
            dataSet.Relations.Add(drPhoneNumberUsers);

            // Ims table
            imTable.Columns.Add("UserId", typeof(string));
            imTable.Columns.Add("Type", typeof(string));
            imTable.Columns.Add("Primary", typeof(bool));
            imTable.Columns["Primary"].DefaultValue = false;
            imTable.Columns.Add("Display", typeof(string));
            imTable.Columns.Add("Value ", typeof(string));
            imTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(imTable);

            // when the UserId gets deleted, the Ims should get deleted. That's why we need data relation and constrain fields
            DataRelation drImsUsers = new DataRelation("relInstantMessagingAddress", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Ims"].Columns["UserId"]);
            dataSet.Relations.Add(drImsUsers);

            // Photos table
            photoTable.Columns.Add("UserId", typeof(string));
            photoTable.Columns.Add("Type", typeof(string));
            photoTable.Columns.Add("Primary", typeof(bool));
            photoTable.Columns["Primary"].DefaultValue = false;
            photoTable.Columns.Add("Display", typeof(string));
            photoTable.Columns.Add("Value", typeof(string));
            photoTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(photoTable);

            // when the UserId gets deleted, the Photo should get deleted. That's why we need data relation and constrain fields
            DataRelation drPhotosUsers = new DataRelation("_relPhoto", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Photos"].Columns["UserId"]);
            dataSet.Relations.Add(drPhotosUsers);

            // GroupList table
            groupListTable.Columns.Add("UserId", typeof(string));
            groupListTable.Columns.Add("Type", typeof(string));
            groupListTable.Columns.Add("Primary", typeof(bool));
            groupListTable.Columns["Primary"].DefaultValue = false;
            groupListTable.Columns.Add("Display", typeof(string));
            groupListTable.Columns.Add("Value", typeof(string));
            groupListTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(groupListTable);

            // when the UserId gets deleted, the groupList should get deleted. That's why we need data relation and constrain fields
            DataRelation drGroupUsers = new DataRelation("_relUserGroup", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Groups"].Columns["UserId"]);
            dataSet.Relations.Add(drGroupUsers);

            //X509Certificates

            x509CertificateTable.Columns.Add("UserId", typeof(string));
            x509CertificateTable.Columns.Add("Type", typeof(string));
            x509CertificateTable.Columns.Add("Primary", typeof(bool));
            x509CertificateTable.Columns["Primary"].DefaultValue = false;
            x509CertificateTable.Columns.Add("Display", typeof(string));
            // Unlike the other multi-valued tables, the certificate Value column is typed byte[],
            // so its rows must hold raw bytes rather than a string.
            x509CertificateTable.Columns.Add("Value", typeof(byte[]));
            x509CertificateTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(x509CertificateTable);

            // when the UserId gets deleted, the x509certificate should get deleted. That's why we need data relation and constrain fields
            DataRelation drx509CertificatesUsers = new DataRelation("_relX509CertificateTable", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["X509Certificates"].Columns["UserId"]);
            dataSet.Relations.Add(drx509CertificatesUsers);

            // The relation does not limit a user to one EnterpriseUser row, since nothing makes
            // UserId unique in this table.
            EnterpriseUserTable.Columns.Add("UserId", typeof(string));
            EnterpriseUserTable.Columns.Add("employeeNumber", typeof(string));
            EnterpriseUserTable.Columns.Add("costCenter", typeof(string));
            EnterpriseUserTable.Columns.Add("organization", typeof(string));
            EnterpriseUserTable.Columns.Add("division", typeof(string));
            EnterpriseUserTable.Columns.Add("department", typeof(string));
            dataSet.Tables.Add(EnterpriseUserTable);

            // when the UserId gets deleted, the EnterpriseUser should get deleted. That's why we need data relation and constrain fields
            DataRelation drEnterpriseUser = new DataRelation("_relEnterpriseUser", dataSet.Tables["Users"].Columns["Id"],
                                                 dataSet.Tables["EnterpriseUser"].Columns["UserId"]);
            dataSet.Relations.Add(drEnterpriseUser);


            // LinkedObject table
            linkedObjectTable.Columns.Add("UserId", typeof(string));
            // These two column names match the source and nativeIdentifier fields that GetDomain
            // fills on a Link.
            linkedObjectTable.Columns.Add("source", typeof(string));
            linkedObjectTable.Columns.Add("nativeIdentifier", typeof(string));

            dataSet.Tables.Add(linkedObjectTable);

            // when the UserId gets deleted, the linkedObject should get deleted. That's why we need data relation and constrain fields
            DataRelation drLinkedObject = new DataRelation("_rellinkedObject", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["LinkedObject"].Columns["UserId"]);
            dataSet.Relations.Add(drLinkedObject);

            // manager table
            managerTable.Columns.Add("UserId", typeof(string));
            // Unlike the other reference tables, manager has no Type or Primary column.
            managerTable.Columns.Add("Display", typeof(string));
            managerTable.Columns.Add("Value", typeof(string));
            managerTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(managerTable);

            // when the UserId gets deleted, the manager should get deleted. That's why we need data relation and constrain fields
            DataRelation drManager = new DataRelation("relManager", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["manager"].Columns["UserId"]);
            dataSet.Relations.Add(drManager);

            // schemas table
            schemaTable.Columns.Add("UserId", typeof(string));
            schemaTable.Columns.Add("schemas", typeof(string));

            dataSet.Tables.Add(schemaTable);

            // when the UserId gets deleted, the schemas should get deleted. That's why we need data relation and constrain fields
            DataRelation drSchema = new DataRelation("_relSchema", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["schemas"].Columns["UserId"]);
            dataSet.Relations.Add(drSchema);

            // Role table
            roleTable.Columns.Add("UserId", typeof(string));
            roleTable.Columns.Add("Type", typeof(string));
            roleTable.Columns.Add("Primary", typeof(bool));
            roleTable.Columns["Primary"].DefaultValue = false;
            roleTable.Columns.Add("Display", typeof(string));
            roleTable.Columns.Add("Value", typeof(string));
            roleTable.Columns.Add("$ref", typeof(string));
            dataSet.Tables.Add(roleTable);

            // when the UserId gets deleted, the roles should get deleted. That's why we need data relation and constrain fields
            DataRelation drRoleUsers = new DataRelation("_relUserRole", dataSet.Tables["Users"].Columns["Id"],
                                                            dataSet.Tables["Roles"].Columns["UserId"]);
            dataSet.Relations.Add(drRoleUsers);

            // Only the schema and relations are returned; EnforceConstraints stays at its default.
            return dataSet;
        }
        /// <summary>
        /// Looks up a user's groups in two calls. First, CreateReport yields a report for all user
        /// groups, built from the SQL file below, and that result, converted to a string, becomes
        /// the report id. Then the report is run with USER set to userId. An IActionResult from
        /// CreateReport is returned unchanged, and a failed run returns the SSErrorResponse result.
        /// Callers therefore get either a List&lt;UserGroup&gt;, empty when there are no rows, or
        /// an action result.
        /// </summary>
        [NonAction]
        private async Task<dynamic> GetUserGroups(string userId)
        {
            //fetch user group
            var reportGroupAllUserResponse = await CreateReport(ScimConstants.SS_URL.SS_Report_All_User_Groups, ScimConstants.SS_URL.SS_GroupCategoryID, System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Rerport_All_User_Groups.sql")), ScimConstants.SS_URL.SS_Report_All_User);
            if (reportGroupAllUserResponse is IActionResult)
            {
                return reportGroupAllUserResponse;
            }
            HttpResponseMessage response = null;
            var bodyUserGroup = new Dictionary<string, object>();

            // The report id comes from the CreateReport result and the single USER parameter
            // carries the user id; both are serialized as JSON below.
            bodyUserGroup.Add("id", Convert.ToString(reportGroupAllUserResponse));
            bodyUserGroup.Add("parameters", new[] { new ReportParameter<string, string>("USER", userId) });
 




            response = await _httpClientHelper.PostJSONURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), JsonConvert.SerializeObject(bodyUserGroup), await SSBaseUrl(), await PlatformBaseUrl());
            if (response.IsSuccessStatusCode)
            {
                List<UserGroup> userGroups = new List<UserGroup>();
                var responseString = await response.Content.ReadAsStringAsync();
                SecretServerReportUserActivity userRecords = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(responseString);

                if (userRecords.rows.Count() > 0)
                {
                    foreach (var row in userRecords.rows)
                    {
                        // Each row is read by position: row[1] is the group name and row[2] its
                        // id. A row holding "Admins" and 7 gives Display "admins", Value
                        // "urn:ietf:params:scim:schemas:core:2.0:Group:7", and a Ref of
                        // SCIMBaseUrl + "v2/groups/" + that Value. SCIMBaseUrl must form an
                        // absolute URL for new Uri to accept it.
                        var userGroup = new UserGroup()
                        {
                            Display = Convert.ToString(row[1]).ToLower(),

                            Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + row[2],
                            Ref = new Uri(SCIMBaseUrl + "v2/groups/urn:ietf:params:scim:schemas:core:2.0:Group:" + row[2] )
                        };


                        userGroups.Add(userGroup);
                    }
                }

                return userGroups;
            }
            // Reached only for a non-success status; the returned value is whatever
            // SSErrorResponse builds from the response.
            return await SSErrorResponse(response);
        }

        /// <summary>
        /// Reports whether field names a public property of User by comparing each property name,
        /// lowercased, with field as given, so field must already be lowercase: "username" matches
        /// UserName, but "UserName" matches nothing. It stops at the first match and does no real
        /// asynchronous work; the bool is just wrapped in a completed task.
        /// </summary>
        [NonAction]
        private async Task<bool> IsUserClassFields(string field)        {            
            // supported user class fields in lowercase
            PropertyInfo[] properties = typeof(User).GetProperties();
            foreach (var property in properties)
            {
                if (property.Name.ToLower() == field)
                {
                    return await Task.FromResult(true);                
                }
            }
            return await Task.FromResult(false);
            
        }

        /// <summary>
        /// Fetches the domain link for a numeric user id by posting SQL from a file as previewSql
        /// to the report endpoint, then copies the first two columns of the returned rows into a
        /// Link. A non-numeric id returns the InvalidValue result, and a failed request returns the
        /// SSErrorResponse result, so callers receive either a Link or an action result.
        /// </summary>
        [NonAction]
        private async Task<object> GetDomain(string userid)
        {

            //fetch user domain from Ad domain
            var body = new Dictionary<string, string>();
            // Only strings that Int32.TryParse accepts go on: "42" passes, while "abc" or an empty
            // string returns InvalidValue. The parsed number is not used afterwards; the original
            // string is what goes into the SQL.
            bool result = Int32.TryParse(userid, out int iStringToConvert);
            if (!result)
            {
               return await InvalidValue("");
            }

                string sql = System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_Domain.sql"));
                // String.Format fills the {0} placeholders of the file text with userid, so any
                // literal brace in the SQL file must be doubled or this line throws
                // FormatException.
                sql = String.Format(sql, userid);

                body.Add("previewSql", sql);

                // Unlike GetUserGroups, this sends a string dictionary through PostURI rather than
                // serialized JSON through PostJSONURI.
                var response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());

                // The Link is created before the status check, so a successful reply with no rows
                // still returns it with both fields unset.
                Link link = new Link();


            if (response.IsSuccessStatusCode)
            {

                    var responseString = await response.Content.ReadAsStringAsync();
                    SecretServerReportUserActivity userRecords = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(responseString);

                    if (userRecords.rows.Count() > 0)
                    {
              

                        // Each row overwrites the same Link, so with several rows the last one
                        // wins; row[0] becomes source and row[1] becomes nativeIdentifier.
                        foreach (var row in userRecords.rows)
                        {

                      

                            link.source = Convert.ToString(row[0]);
                            link.nativeIdentifier = Convert.ToString(row[1]);

                    }
                    }
                

                // Returned on any success status, whether or not any row was copied into it.
                return link;
            }
            
            return await SSErrorResponse(response);
        }

        /// <summary>
        /// Gets a user's roles with a GET to the role path formatted with userId, mapping each
        /// record to a SCIM Role. Callers receive either a List&lt;Role&gt; or, for a failed
        /// request, the SSErrorResponse result.
        /// </summary>
        [NonAction]
        private async Task<dynamic> GetUserRoles(string userId) {
        
        List<Role> userRoles = new List<Role>();
        //fetch user role
        var response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_AddRolesInUser , userId)),  await SSBaseUrl(), await PlatformBaseUrl());

        if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                SecretServerUserRolesSummaryRequestResponse userRoleResponse = JsonConvert.DeserializeObject<SecretServerUserRolesSummaryRequestResponse>(responseString);
                foreach (SecretServerUserRoleRecord userRole in userRoleResponse.UserRolesList)
                {
                    // With RoleId 3 this yields Value "urn:ietf:params:scim:schemas:2.0:Roles:3"
                    // and a Ref of SCIMBaseUrl + "v2/roles/" + that Value. The role URN has no
                    // "core" segment, unlike the group URN in GetUserGroups.
                    var role = new Role()
                    {
                        Display = userRole.Name,
                        Value = "urn:ietf:params:scim:schemas:2.0:Roles:" + userRole.RoleId,
                        Ref = new Uri(SCIMBaseUrl + "v2/roles/urn:ietf:params:scim:schemas:2.0:Roles:" + userRole.RoleId)
                    };


                    userRoles.Add(role);
                }
                // Empty when UserRolesList has no records; the response is not otherwise checked.
                return userRoles;
        }
            return await SSErrorResponse(response);
    
        }
    }
}
#pragma warning restore CS8629 // Nullable value type may be null.
