/*
 * Gathers the connector's fixed texts: SCIM schema URNs and the controller-to-schema map, and
 * Secret Server REST paths joined to an endpoint's base url. It also holds the names, SQL files
 * and category ids of the connector's reports, and the marker credentials GetToken replaces with
 * an endpoint's stored account. The only mutable members are ContentRootPath and
 * Settings.LOG_FREQUENCY, set by the host at start and then shared by every reader.
 */
using System.Collections.Generic;

namespace SCIM.Helpers
{
    /// <summary>
    /// Constants of the connector: Secret Server REST paths (relative to the SS base url), report names,
    /// SCIM schemas and resource types, and the few settings the host fills in at start.
    /// </summary>
    public static class ScimConstants
    {
        /// <summary>Content root of the host (appsettings.json, SqlQuery/, Log/); set by Startup.</summary>
        public static string ContentRootPath { get; set; } = System.IO.Directory.GetCurrentDirectory();

        /// <summary>
        /// The PatchOp schema below is stored without this prefix, so UrnKey +
        /// PatchOpSupportedSchemaURI gives "urn:ietf:params:scim:api:messages:2.0:PatchOp".
        /// </summary>
        public const string UrnKey = "urn:ietf:params:scim:";
        public const string PatchOpSupportedSchemaURI = "api:messages:2.0:PatchOp";

        // resource types (lower-case plural, as in the routes and UniqueResource.ResourceType)
        public const string Users = "users";
        /// <summary>
        /// Users and Groups are also keys of ResourcesKeys, so they match the lower-case controller
        /// names described there.
        /// </summary>
        public const string Groups = "groups";

        /// <summary>Display column of the in-memory SQLite tables.</summary>
        public const string Display = "Display";

        /// <summary>
        /// EnterpriseUser and Group also form the SS_User_Identifier and SS_Group_Identifier
        /// prefixes at the end of SS_URL.
        /// </summary>
        public static class SCHEMAS
        {
            public const string EnterpriseUser = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User";
            public const string Group = "urn:ietf:params:scim:schemas:core:2.0:Group";
            public const string Role = "urn:ietf:params:scim:schemas:2.0:Roles";
            /// <summary>
            /// The four pam schemas share the prefix "urn:ietf:params:scim:schemas:pam:1.0:" and
            /// differ only in the last name.
            /// </summary>
            public const string Container = "urn:ietf:params:scim:schemas:pam:1.0:Container";
            public const string PrivilegedData = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData";
            public const string ContainerPermission = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission";
            public const string PrivilegedDataPermission = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedDataPermission";
        }

        /// <summary>
        /// Controller name (lower case) => schema of the ids that controller serves ("schema:ssId").
        /// </summary>
        public static readonly Dictionary<string, string> ResourcesKeys = new Dictionary<string, string>
        {
            { Users, SCHEMAS.EnterpriseUser },
            { Groups, SCHEMAS.Group },
            { "roles", SCHEMAS.Role },
            { "containers", SCHEMAS.Container },
            { "privilegeddata", SCHEMAS.PrivilegedData },
            { "containerpermissions", SCHEMAS.ContainerPermission },
            { "containerspermissions", SCHEMAS.ContainerPermission },
            { "privilegeddatapermissions", SCHEMAS.PrivilegedDataPermission }
        };

        public static class Settings
        {
            /// <summary>Hourly, Daily or Weekly (LogFrequency); set from the LOG_FREQUENCY setting at start.</summary>
            public static string LOG_FREQUENCY { get; set; } = "Daily";
        }

        public static class ApplicationSettings
        {
            /// <summary>
            /// Same text as SS_URL.APP_NAME, but kept as a separate constant, so changing one
            /// leaves the other.
            /// </summary>
            public const string CERT_NAME = "SCIMConnector";
            /// <summary>Empty: the configuration file lives in the content root.</summary>
            public const string CONFIG_FILE_PATH = "";
            public const string CONFIG_FILE_NAME = "appsettings.json";
            /// <summary>Empty: logs go to Log/ under the content root (or the shared folder).</summary>
            public const string LOG_PATH = "";
        }

        public static class SS_URL
        {
            public const string APP_NAME = "SCIMConnector";

            // markers for GetToken: the stored application account (SSEndpoint) of the base url
            public const string SS_Username = "{SSEndpoint.UserName}";
            public const string SS_Domain = "{SSEndpoint.Domain}";
            public const string SS_Password = "{SSEndpoint.Password}";

            /// <summary>
            /// Paths start with '/', which ConstructRequestUri trims, so a base url with or without
            /// a trailing slash joins cleanly.
            /// </summary>
            public const string SS_Token_EndPoint = "/oauth2/token";
            public const string VERIFY_ENDPOINT = "/api/v1/version";

            /// <summary>
            /// Paths ending in '/' address one item once an id is appended; for example,
            /// SS_UsersByIDUrl + "5" gives "/api/v1/users/5".
            /// </summary>
            public const string SS_UsersByIDUrl = "/api/v1/users/";
            public const string SS_CreateUpdateUsersUrl = "/api/v1/users/";
            /// <summary>
            /// {0} and {1} are format placeholders for the caller. List paths ask from skip 0 with
            /// take 999999999 in one page, and includeInactive=true keeps inactive users in the
            /// result.
            /// </summary>
            public const string SS_UsersFilterUrl = "/api/v1/users?skip=0&take=999999999&filter.includeInactive=true&filter.searchText={0}";
            public const string SS_UsersByIDGroupsUrl = "/api/v1/users/{0}/groups?skip=0&take=999999999";
            public const string SS_AddRolesInUser = "/api/v1/users/{0}/roles";
            /// <summary>
            /// SS_CurrentUser and SS_Current_User hold the same path.
            /// </summary>
            public const string SS_CurrentUser = "/api/v1/users/current";
            public const string SS_Current_User = "/api/v1/users/current";

            public const string SS_GroupsByIDUrl = "/api/v1/groups/";
            public const string SS_CreateUpdateGroupsUrl = "/api/v1/groups/";
            /// <summary>
            /// Same text as SS_GetGroupMembership below.
            /// </summary>
            public const string SS_GroupsByIDUsersUrl = "/api/v1/groups/{0}/users?skip=0&take=999999999";
            public const string SS_GetGroupMembership = "/api/v1/groups/{0}/users?skip=0&take=999999999";
            public const string SS_CreateUserInGroupsUrl = "/api/v1/groups/{0}/users/";
            /// <summary>
            /// {0} is the group id and {1} the user id.
            /// </summary>
            public const string SS_DeleteUserFromGroupUrl = "/api/v1/groups/{0}/users/{1}";

            public const string SS_GetRoleById = "/api/v1/roles/";
            public const string SS_GetRoleGroups = "/api/v1/roles/{0}/groups";

            public const string SS_CreateFolder = "/api/v1/folders/";
            /// <summary>
            /// SS_All_Folders and SS_FoldersFilterUrl are identical; {0} is the search text.
            /// </summary>
            public const string SS_All_Folders = "/api/v1/folders?skip=0&take=999999999&filter.searchText={0}";
            public const string SS_FoldersFilterUrl = "/api/v1/folders?skip=0&take=999999999&filter.searchText={0}";
            /// <summary>
            /// Ends in "filter.folderId=", so the folder id is appended rather than formatted in.
            /// </summary>
            public const string SS_FolderPermissionsByIDUrl = "/api/v1/folder-permissions?filter.folderId=";
            public const string SS_CreateFolderPermission = "/api/v1/folder-permissions/";

            public const string SS_CreateSecret = "/api/v1/secrets/";
            public const string SS_SecretByIDUrl = "/api/v1/secrets/";
            /// <summary>
            /// Identical to SS_FolderSecretsByIDUrls; {0} is the folder id.
            /// </summary>
            public const string SS_FolderSecretsByIDUrl = "/api/v1/secrets?skip=0&take=999999999&filter.folderId={0}";
            public const string SS_FolderSecretsByIDUrls = "/api/v1/secrets?skip=0&take=999999999&filter.folderId={0}";
            /// <summary>
            /// As SS_FolderSecretsByIDUrl, plus includeRestricted=true.
            /// </summary>
            public const string SS_RestrictedSecretsFilterUrl = "/api/v1/secrets?skip=0&take=999999999&filter.includeRestricted=true&filter.folderId={0}";
            public const string SS_SecretStub = "/api/v1/secrets/stub";
            /// <summary>
            /// {0} is the secret id here and in the next path.
            /// </summary>
            public const string SS_Add_Secret_Into_Folder = "/api/v1/secrets/{0}/general";
            public const string SS_SecretApproval = "/api/v1/secrets/{0}/security-approval";
            public const string SS_SecretFieldsByIDUrl = "/api/v1/secret-templates/";
            public const string SS_WebPasswordSecretTemplateID = "9";
            public const string SS_SCIM_Secret_Name = "SCIMSecret";

            /// <summary>
            /// Same path as SS_CreateSecretPermissions.
            /// </summary>
            public const string SS_CreateSecretPermission = "/api/v1/secret-permissions/";
            public const string SS_CreateSecretPermissions = "/api/v1/secret-permissions/";
            /// <summary>
            /// {0} is the user id here and the group id in the next path; {1} is the secret id in
            /// both.
            /// </summary>
            public const string SS_All_User_SecretPermissions = "/api/v1/secret-permissions?filter.userId={0}&filter.secretId={1}";
            public const string SS_All_Group_SecretPermissions = "/api/v1/secret-permissions?filter.groupId={0}&filter.secretId={1}";

            public const string SS_Get_Sites = "/api/v1/sites";
            public const string SS_SecretAccessRequest = "/api/v1/secret-access-requests";
            public const string SS_FilterSecretAccessRequestBySecretId = "/api/v1/secret-access-requests/secrets/{0}";
            /// <summary>
            /// A permission name, not a path.
            /// </summary>
            public const string SS_Admin_Permission = "Administer Role Permissions";

            // reports
            public const string SS_All_Report = "/api/v1/reports?skip=0&take=999999999";
            public const string SS_Create_Custom_Report = "/api/v1/reports/";
            /// <summary>
            /// Despite its name, this is the generic "/api/v1/reports/execute" path.
            /// </summary>
            public const string SS_ReportUserActivityUrl = "/api/v1/reports/execute";
            /// <summary>
            /// The same number as the take of the list paths, kept as a string.
            /// </summary>
            public const string SS_Report_Page_Size = "999999999";

            /// <summary>
            /// Category ids are strings. Users and roles share one value, so SS_Reports_Categories
            /// puts their reports in the same category.
            /// </summary>
            public const string SS_UserCategoryID = "2";
            public const string SS_RoleCategoryID = "2";
            public const string SS_FolderCategoryID = "3";
            public const string SS_SecretCategoryID = "4";
            public const string SS_GroupCategoryID = "7";

            /// <summary>
            /// These names are the keys of both SS_Reports and SS_Reports_Categories, so a report
            /// added here needs an entry in each map to get both a SQL file and a category.
            /// </summary>
            public const string SS_Report_All_User = "SCIM All Users";
            public const string SS_Report_All_User_Groups = "SCIM All User Groups";
            public const string SS_Report_All_User_Roles = "SCIM All User Roles";
            public const string SS_Report_All_Group = "SCIM All Groups";
            public const string SS_Report_All_Role = "SCIM All Roles";
            public const string SS_Report_All_Secrets = "SCIM All Secrets";
            public const string SS_Report_All_Folders_Permission = "SCIM All Folders Permission";
            public const string SS_Report_All_Secrets_Permission = "SCIM All Secrets Permission";
            /// <summary>
            /// The only SQL file name with its own constant; SS_Reports uses it for the folders
            /// permission report.
            /// </summary>
            public const string SQL_File_Name_All_Folders_Permission = "SS_Report_All_Folders_Permission.sql";

            /// <summary>The SCIM reports: report name => file under SqlQuery/.</summary>
            public static readonly Dictionary<string, string> SS_Reports = new Dictionary<string, string>
            {
                { SS_Report_All_User, "SS_Report_ALL_User.sql" },
                { SS_Report_All_User_Groups, "SS_Rerport_All_User_Groups.sql" },
                { SS_Report_All_User_Roles, "SS_Rerport_All_User_Roles.sql" },
                { SS_Report_All_Group, "SS_Report_All_Group.sql" },
                { SS_Report_All_Role, "SS_Report_All_Role.sql" },
                { SS_Report_All_Secrets, "SS_Report_All_Secrets.sql" },
                { SS_Report_All_Folders_Permission, SQL_File_Name_All_Folders_Permission },
                { SS_Report_All_Secrets_Permission, "SS_Report_All_Secrets_Permission.sql" }
            };

            /// <summary>The SCIM reports: report name => report category id.</summary>
            public static readonly Dictionary<string, string> SS_Reports_Categories = new Dictionary<string, string>
            {
                { SS_Report_All_User, SS_UserCategoryID },
                { SS_Report_All_User_Groups, SS_GroupCategoryID },
                { SS_Report_All_User_Roles, SS_RoleCategoryID },
                { SS_Report_All_Group, SS_GroupCategoryID },
                { SS_Report_All_Role, SS_RoleCategoryID },
                { SS_Report_All_Secrets, SS_SecretCategoryID },
                { SS_Report_All_Folders_Permission, SS_FolderCategoryID },
                { SS_Report_All_Secrets_Permission, SS_SecretCategoryID }
            };

            /// <summary>
            /// Relative SCIM paths, without the leading slash the Secret Server paths above have.
            /// </summary>
            public const string SCIM_UsersDataUrl = "v2/users/";
            public const string SCIM_GroupsDataUrl = "v2/groups/";
            /// <summary>
            /// Prefix of the "schema:ssId" ids of ResourcesKeys; for example, SS_User_Identifier +
            /// "12" gives "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:12".
            /// </summary>
            public const string SS_User_Identifier = SCHEMAS.EnterpriseUser + ":";
            public const string SS_Group_Identifier = SCHEMAS.Group + ":";
        }
    }
}
