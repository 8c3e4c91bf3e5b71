/*
 * Runs filtered, sorted and paged user queries for the SCIM users endpoint and shapes the results
 * into SCIM JSON. FilterDataFromSQLite flattens the users table and its child tables into one wide
 * SQLite result, with one row per combination of joined child rows. ConvertDataSetTOListObject
 * then folds those rows back into one EnterpriseUserExtension per user id. IncludeAndExcludeFields
 * trims serialized output to the requested attribute paths. CreateUserPatch builds a user body for
 * a Secret Server call, and CheckActive turns string or numeric flags into a boolean.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using SecretServer.Model;

namespace SCIM.Controllers
{
    public partial class UsersController : BaseController
    {
        #region Private Methods

        /// <summary>
        /// <c>FilterDataFromSQLite</c>
        /// This method uses to query the SS data into SQLite for filtration.
        /// </summary>
        /// <param name="options">ScimQueryOptions</param> Accepts querying parameter as "options".
        /// <returns cref="DataSet">DataSet</returns> Returns database objects as DataSetresult.

        [NonAction]
        private DataSet FilterDataFromSQLite(ScimQueryOptions options)
        {

            // The result holds two named tables: "Records" gets the joined rows for the requested
            // page and "TotalRecords" gets one row with the distinct user count, so callers can
            // report paging totals.
            DataSet dtresult = new DataSet();
            dtresult.Tables.Add("Records");
            dtresult.Tables.Add("TotalRecords");
            StringBuilder query = new StringBuilder();
            // Every left join can multiply rows: a user with 2 emails and 3 groups produces 6
            // rows. Each child column is aliased with a quoted "Table.column" name so
            // ConvertDataSetTOListObject can address it, and so filters and sort keys can address
            // it too. The rows are materialized into TempUsers so that the page query and the
            // count query below see the same filtered set.
            query.Append("CREATE TABLE TempUsers AS " +
   " Select users.Id , users.ExternalId,users.UserName, users.schema, users.DisplayName, users.NickName, users.ProfileUrl, users.UserType, users.PreferredLanguage, users.Active, users.Password," +
            "users.Title,users.Locale ,users.Timezone," +
   " Name.UserId as \"Name.UserId\" , Name.formatted as \"Name.formatted\", Name.familyName as \"Name.familyName\" ,Name.givenName as \"Name.givenName\", Name.middleName as \"Name.middleName\", Name.honorificPrefix as \"Name.honorificPrefix\", Name.honorificSuffix as \"Name.honorificSuffix\"," +
   " Meta.UserId as \"Meta.UserId\", Meta.resourceType as \"Meta.resourceType\", Meta.created as \"Meta.created\", Meta.lastModified as \"Meta.lastModified\", Meta.location as \"Meta.location\", Meta.version as \"Meta.version\"," +

   " Emails.UserId as \"Emails.UserId\" , Emails.Type as \"Emails.Type\" , Emails.Primaryfield as \"Emails.Primaryfield\" , Emails.Display as \"Emails.Display\", Emails.Value as \"Emails.Value\", Emails.ref as \"Emails.ref\"," +
   " Addresses.UserId as \"Addresses.UserId\" ,Addresses.Type as \"Addresses.Type\",Addresses.Primaryfield as \"Addresses.Primaryfield\",Addresses.Display as \"Addresses.Display\",Addresses.Value as \"Addresses.Value\",Addresses.ref as \"Addresses.ref\",Addresses.StreetAddress as \"Addresses.StreetAddress\",Addresses.Locality as \"Addresses.Locality\",Addresses.Region as \"Addresses.Region\" ,Addresses.PostalCode as \"Addresses.PostalCode\",Addresses.Country as \"Addresses.Country\",Addresses.Formatted as \"Addresses.Formatted\"," +
   " PhoneNumbers.UserId as \"PhoneNumbers.UserId\" ,PhoneNumbers.Type as \"PhoneNumbers.Type\",PhoneNumbers.Primaryfield as \"PhoneNumbers.Primaryfield\" ,PhoneNumbers.Display as \"PhoneNumbers.Display\",PhoneNumbers.Value as \"PhoneNumbers.Value\",PhoneNumbers.ref as \"PhoneNumbers.ref\"," +
   " Ims.UserId  as \"Ims.UserId\" ,Ims.Type as \"Ims.Type\",Ims.Primaryfield as \"Ims.Primaryfield\" ,Ims.Display as \"Ims.Display\",Ims.Value as \"Ims.Value\",Ims.ref as \"Ims.ref\"," +
   " Photos.UserId as \"Photos.UserId\" ,Photos.Type as \"Photos.Type\",Photos.Primaryfield as \"Photos.Primaryfield\",Photos.Display as \"Photos.Display\",Photos.Value as \"Photos.Value\",Photos.ref as \"Photos.ref\"," +
    " Groups.UserId as \"Groups.UserId\" ,Groups.Type as \"Groups.Type\",Groups.Primaryfield as \"Groups.Primaryfield\",Groups.Display as \"Groups.Display\",Groups.Value as \"Groups.Value\",Groups.ref as \"Groups.ref\"," +
   " X509Certificates.UserId as \"X509Certificates.UserId\" ,X509Certificates.Type as \"X509Certificates.Type\",X509Certificates.Primaryfield as \"X509Certificates.Primaryfield\",X509Certificates.Display as \"X509Certificates.Display\",X509Certificates.Value as \"X509Certificates.Value\",X509Certificates.ref as \"X509Certificates.ref\"," +
   " EnterpriseUser.UserId as \"EnterpriseUser.UserId\" , EnterpriseUser.employeeNumber as \"EnterpriseUser.employeeNumber\", EnterpriseUser.costCenter as \"EnterpriseUser.costCenter\" ,EnterpriseUser.organization as \"EnterpriseUser.organization\", EnterpriseUser.division as \"EnterpriseUser.division\", EnterpriseUser.department as \"EnterpriseUser.department\"," +
   " LinkedObject.UserId as \"LinkedObject.UserId\" , LinkedObject.source as \"LinkedObject.source\", LinkedObject.nativeIdentifier as \"LinkedObject.nativeIdentifier\",manager.UserId as \"manager.UserId\" ,manager.Display as \"manager.Display\",manager.Value as \"manager.Value\",manager.ref as \"manager.ref\"" +
   ",schemas.UserId as \"schemas.UserId\" , schemas.schemas as \"schemas.schemas\"," +
    " Roles.UserId as \"Roles.UserId\" ,Roles.Type as \"Roles.Type\",Roles.Primaryfield as \"Roles.Primaryfield\",Roles.Display as \"Roles.Display\",Roles.Value as \"Roles.Value\",Roles.ref as \"Roles.ref\" " +
   " from " +
   " users left join Name on users.ID=Name.UserId left join Meta on users.ID=Meta.UserId left join Emails on users.ID=Emails.UserId" +
   " left join Addresses on users.ID=Addresses.UserId left join PhoneNumbers on users.ID=PhoneNumbers.UserId left join Ims on users.ID=Ims.UserId left join Photos on users.ID=Photos.UserId left join Groups on users.ID=Groups.UserId left join X509Certificates on users.ID=X509Certificates.UserId left join EnterpriseUser on users.ID=EnterpriseUser.UserId left join LinkedObject on users.ID=LinkedObject.UserId left join manager on users.ID=manager.UserId left join schemas on users.ID=schemas.UserId left join roles on users.ID=roles.UserId");

            // options.Filter is appended as a raw SQL WHERE body, so it must already be an SQL
            // expression over the aliased column names.
            if (!string.IsNullOrEmpty(options.Filter))
            {

                query.Append(" where " + options.Filter + " ");
            }
            // Only sort keys made of word characters, dots and double quotes are used, for example
            // "Name.familyName" or a quoted alias. Any other value falls through to the default
            // DisplayName ordering.
            if (!string.IsNullOrEmpty(options.SortBy) && Regex.IsMatch(options.SortBy, @"^[\w\.""]+$"))
            {
                query.Append(" Order by " + options.SortBy);
                // Only the exact string "descending" gives DESC; any other value, including
                // "Descending", sorts ascending. Both directions compare case-insensitively.
                if (options.SortOrder == "descending")
                {
                    query.Append(" COLLATE NOCASE DESC");
                }
                else
                {
                    query.Append(" COLLATE NOCASE ASC");
                }
            }
            else
            {

                // Used when no SortBy is given or when it fails the pattern check.
                query.Append(" Order by DisplayName COLLATE NOCASE ASC ");
            }
            // Paging counts distinct user ids, not joined rows, so a page never cuts one user's
            // rows apart. SCIM startIndex is 1-based: StartIndex 1 and Count 10 give LIMIT 10
            // OFFSET (1-1), which is the first ten ids. The inner join then returns every row for
            // those ids.
            query.Append("; Select * from TempUsers T1 inner join (Select distinct Id from TempUsers LIMIT " + options.Count.ToString() + " OFFSET (" + options.StartIndex.ToString() + "-1)) as T2 On T1.Id=T2.Id ");
            SQLiteDataAdapter daRecords = new SQLiteDataAdapter(query.ToString(), sqlite_conn);
            // This fill runs the CREATE TABLE and the page select in one batch, so TempUsers must
            // exist before the count query on the next statement runs.
            daRecords.Fill(dtresult.Tables["Records"]);

            // The count must run before the DROP in the same batch. Dropping the table leaves the
            // connection ready to create TempUsers again on the next call.
            SQLiteDataAdapter daTotalRecord = new SQLiteDataAdapter("Select count( distinct Id) as Total from TempUsers; drop table TempUsers;", sqlite_conn);
            daTotalRecord.Fill(dtresult.Tables["TotalRecords"]);
            // The shared sqlite_conn is closed here, so the caller gets a fully loaded DataSet
            // with no open reader.
            sqlite_conn.Close();
            return dtresult;
        }

        /// <summary>
        /// <c>ConvertDataSetTOListObject</c>
        /// This method uses to convert dataset into Enterpriseusers list .
        /// </summary>
        /// <param name="dt">DataTable</param> Accepts dataset therein "dt".
        /// <returns cref="List"> List EnterpriseUserExtension </returns> Returns user list as result.

        [NonAction]
        private List<EnterpriseUserExtension> ConvertDataSetTOListObject(DataTable dt)        {           
            // Rows arrive as the flattened join from FilterDataFromSQLite, so one user spans many
            // rows. The first row seen for an id builds the user, and the child collections are
            // collected from every row with that id through DataTable.Select. Later rows for the
            // same id are skipped.
            List<EnterpriseUserExtension> lstusr = new List<EnterpriseUserExtension>();          
            foreach (DataRow dr in dt.Rows)
            {
                // Every user starts as a LinkedObjectUser, which is what lets the cast further
                // down succeed when linked-object rows exist.
                EnterpriseUserExtension usr = new LinkedObjectUser();
                // The prefixed id is the de-duplication key. The check scans the whole list for
                // each row, so a user with many joined rows is still added only once.
                if (lstusr.Count(x => x.Id == "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(dr["Id"])) == 0)
                {
                    usr.Id = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(dr["Id"]);
                    usr.ExternalId = Convert.ToString(dr["ExternalId"]);
                    // DataRow lookups by column name fall back to a case-insensitive match, so
                    // "userName" finds the column aliased "UserName".
                    usr.UserName = Convert.ToString(dr["userName"]);
                    usr.DisplayName = Convert.ToString(dr["displayName"]);
                    usr.NickName = Convert.ToString(dr["NickName"]);
                    usr.Active = Convert.ToBoolean(dr["Active"]);
                    // A profile URL that is not a valid absolute URI becomes null instead of
                    // throwing.
                    usr.ProfileUrl = Uri.TryCreate(Convert.ToString(dr["profileUrl"]), UriKind.Absolute, out var profileUrl) ? profileUrl : null;
                    usr.UserType = Convert.ToString(dr["UserType"]);                    
                    usr.Title= Convert.ToString(dr["Title"]);
                    usr.PreferredLanguage = Convert.ToString(dr["PreferredLanguage"]);
                    usr.Locale = Convert.ToString(dr["Locale"]);
                    usr.Timezone = Convert.ToString(dr["Timezone"]);
                    usr.Password = Convert.ToString(dr["Password"]);
                    Name nm = new();
                    nm.Formatted = Convert.ToString(dr["Name.Formatted"]);
                    nm.FamilyName = Convert.ToString(dr["Name.FamilyName"]);
                    nm.GivenName = Convert.ToString(dr["Name.GivenName"]);
                    nm.MiddleName = Convert.ToString(dr["Name.MiddleName"]);
                    nm.HonorificPrefix = Convert.ToString(dr["Name.HonorificPrefix"]);
                    usr.Name = nm;
                    usr.Meta.ResourceType = Convert.ToString(dr["Meta.resourceType"]);
                    // A null database value stays null. Stored timestamps are marked UTC without
                    // being converted, so the clock value read from SQLite is kept as it is.
                    usr.Meta.Created = dr["Meta.created"] != DBNull.Value ? DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.created"]), DateTimeKind.Utc) : null;
                    usr.Meta.LastModified = dr["Meta.lastModified"] != DBNull.Value ? DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.lastModified"]), DateTimeKind.Utc) : null;
                    usr.Meta.Location = new Uri(CreateRefField(Convert.ToString(dr["Meta.location"]), "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User"));
                    usr.Meta.Version = Convert.ToString(dr["Meta.version"]);
                    usr.Emails = new List<Email>();
                    // Selects all rows for this user across the whole table, not only the current
                    // row. The Value check below then drops the repeats that the other joins
                    // create.
                    DataRow[] drEmails = dt.Select("Emails.UserId='" + dr["Id"] + "'");
                    foreach (DataRow Emails in drEmails)
                    {
                        Email email = new Email();
                        email.Value = Convert.ToString(Emails["Emails.Value"]);                      
                        email.Type = Convert.ToString(Emails["Emails.Type"]);
                        email.Display = Convert.ToString(Emails["Emails.Display"]);
                        email.Primary = Convert.ToBoolean(Emails["Emails.Primaryfield"]);
                        if (usr.Emails.FirstOrDefault(x => x.Value == email.Value) == null)
                        {
                            (usr.Emails as List<Email>).Add(email);
                        }
                    }                   
                    usr.Groups = new List<UserGroup>();
                    // Rows with an empty group value come from users with no group row in the left
                    // join, so they are skipped instead of producing an empty group entry.
                    foreach (DataRow Groups in dt.Select("Groups.UserId='" + dr["Id"] + "'"))
                    {
                        if (!string.IsNullOrEmpty(Convert.ToString(Groups["Groups.Value"])))
                        {
                            UserGroup grp = new UserGroup();
                            // The group value is prefixed with the core Group schema URN.
                            // De-duplication compares these prefixed values.
                            grp.Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(Groups["Groups.Value"]);
                            grp.Type = Convert.ToString(Groups["Groups.Type"]);
                            grp.Display = Convert.ToString(Groups["Groups.Display"]);
                            grp.Ref = new Uri(CreateRefField(Convert.ToString(Groups["Groups.ref"]), "urn:ietf:params:scim:schemas:core:2.0:Group"));
                            if (usr.Groups.FirstOrDefault(x => x.Value == grp.Value) == null)
                            {
                                (usr.Groups as List<UserGroup>).Add(grp);
                            }
                        }
                    }
                    // Roles are filled only when the configuration enables them. Otherwise Roles
                    // keeps whatever the user object already holds.
                    if (_configManager.Fetch_User_Roles)
                    {
                        usr.Roles = new List<Role>();
                        // drEmails is reused here to hold the role rows for this user.
                        drEmails = dt.Select("Roles.UserId='" + dr["Id"] + "'");
                        foreach (DataRow Roles in drEmails)
                        {
                            Role role = new Role();
                            role.Value = "urn:ietf:params:scim:schemas:2.0:Roles:" + Convert.ToString(Roles["Roles.Value"]);
                            role.Type = Convert.ToString(Roles["Roles.Type"]);
                            role.Display = Convert.ToString(Roles["Roles.Display"]);
                            role.Ref = new Uri(CreateRefField(Convert.ToString(Roles["Roles.ref"]), "urn:ietf:params:scim:schemas:2.0:Roles"));
                            if (usr.Roles.FirstOrDefault(x => x.Value == role.Value) == null)
                            {
                                (usr.Roles as List<Role>).Add(role);
                            }
                        }
                    }
                    // These collections are always returned empty, even though the query selects
                    // their columns.
                    usr.Addresses = new List<MailingAddress>();
                    usr.PhoneNumbers = new List<PhoneNumber>();
                    usr.Photos = new List<Photo>();
                    usr.Ims = new List<InstantMessagingAddress>();
                    usr.X509Certificates = new List<X509Certificate>();
                    usr.EnterpriseUser.EmployeeNumber =Convert.ToString(dr["EnterpriseUser.employeeNumber"]);
                    usr.EnterpriseUser.CostCenter =Convert.ToString(dr["EnterpriseUser.costCenter"]);
                    usr.EnterpriseUser.Organization = Convert.ToString(dr["EnterpriseUser.organization"]);
                    usr.EnterpriseUser.Division = Convert.ToString(dr["EnterpriseUser.division"]);
                    usr.EnterpriseUser.Department = Convert.ToString(dr["EnterpriseUser.department"]);
                    // Manager fields are set only when a manager value exists. The Ref is built
                    // from the raw column, without CreateRefField.
                    if (!string.IsNullOrEmpty(Convert.ToString(dr["manager.Value"])))
                    {
                        usr.EnterpriseUser.Manager.Value = Convert.ToString(dr["manager.Value"]);
                        usr.EnterpriseUser.Manager.Ref = new Uri(Convert.ToString(dr["manager.Ref"]));
                        usr.EnterpriseUser.Manager.Display = Convert.ToString(dr["manager.Display"]);
                    }
                    DataRow[] linkedObjectRows = dt.Select("LinkedObject.UserId='" + dr["Id"] + "'");
                    // When several linked-object rows exist, each pass overwrites source and
                    // nativeIdentifier, so the last row's values remain. scimUser is the same
                    // object as usr after the cast, so either branch adds this user once.
                    if (linkedObjectRows.Any())
                    {
                        LinkedObjectUser scimUser= new LinkedObjectUser();
                        foreach (DataRow linkedobject in linkedObjectRows)
                        {
                            scimUser = (LinkedObjectUser)usr;
                            scimUser.Link.source = Convert.ToString(linkedobject["LinkedObject.source"]);
                            scimUser.Link.nativeIdentifier = Convert.ToString(linkedobject["LinkedObject.nativeIdentifier"]);

                        }
                        lstusr.Add(scimUser);
                    }
                    else
                    {
                        lstusr.Add(usr);
                    }
                }
            }
            return lstusr;
        }

        /// <summary>
        /// Trims a serialized user to a set of lower-case attribute paths and passes it to
        /// JsonHelper.SerializeToMinimalJson. The list starts from the built-in defaults. A
        /// non-empty options.Attributes replaces them entirely rather than adding to them. Excluded
        /// attributes are then removed, and "meta." and "name." prefixes are stripped before
        /// serialization.
        /// </summary>
        [NonAction]
        public JToken IncludeAndExcludeFields(string data, ScimQueryOptions options)
        {
            string[] arr = new string[] {
                                "schemas",
                                "id",
                                "externalid",
                                "displayname",
                                "active",
                                "source",
                                "nativeidentifier",
                                "groups.display",
                                "groups.value",
                                "groups.$ref",
                                "meta.resourcetype",
                                "meta.created",
                                "meta.lastmodified",
                                "meta.location",
                                "meta.version",
                                "name.formatted",
                                "name.familyname",
                                "name.givenname",
                                "username",
                                "phonenumbers.value",
                                "phonenumbers.type",
                                "emails.primary",
                                "emails.value",
                                "emails.type",
                                "roles.display",
                                "roles.value",
                                "roles.$ref"
            };
            List<string> PropertyList = new List<string>(arr);
            // The requested attributes are lower-cased so they match the lower-case paths used in
            // the exclusion and prefix steps.
            if (options.Attributes.Count > 0)
            {
                PropertyList = options.Attributes.ConvertAll<string>(delegate (string s) { return s.ToLower(); });
            }
            if (options.ExcludedAttributes.Count > 0)
            {
                foreach (string excludedField in options.ExcludedAttributes)
                {
                    // An exclusion removes the exact path and every path under it. Excluding
                    // "Meta" removes "meta.resourcetype", "meta.created" and the other meta
                    // entries, but not "metadata".
                    PropertyList.RemoveAll(x => x == excludedField.ToLower() || x.StartsWith(excludedField.ToLower() + "."));
                }
            }
            List<string> UpdatedPropertyList = new List<string>();
            foreach (string field in PropertyList)
            {
                // Meta and name sub-attributes are passed by their leaf name: "meta.created"
                // splits into "" and "created", and "name.givenname" becomes "givenname". Entries
                // such as "username" and "displayname" have no dot after "name", so they pass
                // through unchanged.
                if (field.Contains("meta.") || field.Contains("name."))
                {
                    UpdatedPropertyList.Add((field.Split(new string[] { "meta.", "name." }, StringSplitOptions.None))[1]);
                }
                else
                {
                    UpdatedPropertyList.Add(field);
                }
            }
            var jsonObject = JToken.Parse(data);
            return JsonHelper.SerializeToMinimalJson(jsonObject, UpdatedPropertyList);
        }

        /// <summary>
        /// Builds the Secret Server user body from a SecretServerUserRecord and hands it, with the
        /// create/update users URL plus the user's ID, to _httpClientHelper.PutURI.
        /// </summary>
        [NonAction]
        public async Task<HttpResponseMessage> CreateUserPatch(SecretServerUserRecord ssUser)
        {
            Dictionary<string, string> body = new Dictionary<string, string>();
            body.Add("username", ssUser.UserName);
            // A missing display name falls back to the user name, so the body always carries a
            // display name when UserName is set.
            body.Add("displayName", ssUser.DisplayName==null? ssUser.UserName: ssUser.DisplayName);
            // When email is required by configuration and the record has none, an address is
            // composed from the user name. When email is optional, the record's value is passed as
            // it is, even if it is null.
            body.Add("emailAddress", _configManager.Is_Emailid_Optional == false ? ssUser.EmailAddress == null ? ssUser.UserName + "@YOUR_DOMAIN_HERE.com" : ssUser.EmailAddress : ssUser.EmailAddress);
            body.Add("Enabled", ssUser.Enabled);
            body.Add("id", ssUser.ID);

            return await _httpClientHelper.PutURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateUpdateUsersUrl + ssUser.ID), body, await SSBaseUrl(), await PlatformBaseUrl());
        }

        /// <summary>
        /// Turns a value into a boolean: "true" or "False" parse directly, and numeric strings map
        /// nonzero to true and "0" to false. Anything that parses as neither, such as "yes", yields
        /// false, because a failed TryParse leaves activeStatus false. For example, "2" gives true
        /// and "abc" gives false.
        /// </summary>
        [NonAction]
        static dynamic CheckActive(dynamic value)
        {
            dynamic flagValue = Convert.ToString(value);
            bool activeStatus;
            if (Boolean.TryParse(flagValue, out activeStatus) == false)
            {
                int ActiveFlag;
                if (Int32.TryParse(flagValue, out ActiveFlag))
                {
                    activeStatus = Convert.ToBoolean(ActiveFlag);
                }
            }
            return activeStatus;
        }
        #endregion
    }
}
