/*
 * Defines error descriptors for Secret Server and SCIM connector failures, each holding a type
 * key, a user-facing message and a code. Instances come either from JSON through the marked
 * constructor or from the static properties, which build a fresh object with an empty code on
 * every read. Fields are assigned only in the constructor and exposed through getters, so a
 * descriptor keeps its values once built. One static helper returns a plain login-failure string
 * instead of a descriptor.
 */
using Newtonsoft.Json;
using System.Net;

namespace SecretServer.Model
{
    public class SSErrorType
    {
        /// <summary>
        /// Type, code and message are stored in backing fields so that the public properties stay
        /// read-only.
        /// </summary>
        private readonly string _Type;
        private string _Code;
        private readonly string _Message;

        /// <summary>
        /// Newtonsoft.Json uses this constructor when reading a payload, matching the JSON property
        /// names to the parameter names type, message and code.
        /// </summary>
        [JsonConstructor]
        public SSErrorType(string type, string message, string code = "")
        {
            // The code argument is optional, and every preset below omits it, so their Code is the
            // empty string.
            _Type = type;
            _Message = message;
            _Code = code;
        }
        /// <summary>
        /// Controll Exported property name manually.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get { return _Code; } }

        /// <summary>
        /// Type carries no JsonProperty attribute, so it keeps its default serialized name.
        /// </summary>
        public string Type { get { return _Type; } }

        public string Message { get { return _Message; } }

        /// <summary>
        /// Each preset is a getter that calls the constructor, so two reads give distinct objects
        /// that are not reference-equal; compare Type values instead of references.
        /// </summary>
        public static SSErrorType ServiceUnavailable
        { get { return new SSErrorType("ServiceUnavailable", "Secret Server service unavailable."); } }
        public static SSErrorType Unauthorized
        { get { return new SSErrorType("Unauthorized", "Incorrect username or password."); } }
        public static SSErrorType SecretRequiredPermission
        { get { return new SSErrorType("SecretRequiredPermission", "Secret required permission."); } }
        public static SSErrorType SecretDeleted
        { get { return new SSErrorType("SecretDeleted", "SCIM connector secret was deleted. To recover the secret contact your secret server admin."); } }
        public static SSErrorType SecretApprovalPending
        { get { return new SSErrorType("SecretApprovalPending", "Request sent and approval pending."); } }
        /// <summary>
        /// Here Type is the same sentence as Message rather than a short key, so a lookup by Type
        /// must use the full text.
        /// </summary>
        public static SSErrorType Invalid_Url_Type
        { get { return new SSErrorType("URL must be https.", "URL must be https."); } }
        public static SSErrorType NotAdmin
        { get { return new SSErrorType("NotAdmin", "Login as administrator."); } }
        public static SSErrorType API_FolderDoesNotExist
        { get { return new SSErrorType("API_FolderDoesNotExist", "SCIM folder was deleted. Contact your Secret Server admin to move the SCIM Secrets into the SCIM connector folder."); } }
        public static SSErrorType Server_Folder_Permission
        { get { return new SSErrorType("Server_Folder_Permission", "Server folder path requires read write permission to configure SCIM connector."); } }
        public static SSErrorType Invalid_Application_Account
        { get { return new SSErrorType("Invalid_Application_Account", "Invalid application account."); } }
        public static SSErrorType Secret_Server_Not_Configured
        { get { return new SSErrorType("Secret_Server_Not_Configured", "Secret Server Not Configured"); } }
        public static SSErrorType Workflow_failed
        { get { return new SSErrorType("Workflow_failed", "Connection Successfull however Workflow must be enable in Secret Server"); } }
        public static SSErrorType Web_Config_Failed
        { get { return new SSErrorType("Web_Config_Failed", "Unable to update Configuration"); } }
        public static SSErrorType SS_Requires_HTTPS
        { get { return new SSErrorType("SS_Requires_HTTPS", "Secret Server requires https url."); } }
        public static SSErrorType SCIMConnector_Requires_HTTPS
        { get { return new SSErrorType("SCIMConnector_Requires_HTTPS", "HTTPS connection is required for SCIM Connector."); } }
        public static SSErrorType Invalid_Url
        { get { return new SSErrorType("Invalid_Url", "The provided URL is invalid."); } }
        /// <summary>
        /// This message and SS_HTTP_Enable both name an Allow HTTP setting as the alternative to
        /// https, for endpoints and for Secret Server respectively.
        /// </summary>
        public static SSErrorType Endpoint_Requires_HTTPS
        { get { return new SSErrorType("Endpoint_Requires_HTTPS", "SCIM Connector is not HTTP Enabled. Endpoints require https or select Allow Http Endpoint from the Configuration Settings."); } }
        public static SSErrorType Endpoint_Uniqueness
        { get { return new SSErrorType("Endpoint_Uniqueness", "Endpoint name already exists and must be unique."); } }
        public static SSErrorType SCIMConnector_Disable
        { get { return new SSErrorType("SCIMConnector_Disable", "SCIM Connector has been disabled. To re-enable SCIM Connector, correct any errors and uncheck the SCIM Connector Disabled checkbox."); } }
        public static SSErrorType SS_HTTP_Enable
        { get { return new SSErrorType("SS_HTTP_Enable", "Secret Server Not HTTPS Enabled, you must enable https on Secret Server OR select Allow HTTP for SCIM Connector."); } }
        public static SSErrorType Invalid_SS_BaseUrl
        { get { return new SSErrorType("Invalid_SS_BaseUrl", "Invalid Secret Server url. Secret Server url not found in setting.enc file."); } }
        /// <summary>
        /// The message states that the request is not sent and the connector is disabled once
        /// failures pass the threshold; it only describes that state.
        /// </summary>
        public static SSErrorType Reach_Threshold
        { get { return new SSErrorType("Reach_Threshold", "The request will not be sent to Secret Server.Too many failures and the error count has surpassed the error threshold. Scim Connector has been disabled. Log into SCIM Connector and enable it once the Secret Server Errors have been resolved."); } }
        public static SSErrorType SS_HTTP_URL
        { get { return new SSErrorType("SS_HTTP_URL", "Base url should be without http or https method."); } }
        public static SSErrorType Uncheck_Allow_Endpoints
        { get { return new SSErrorType("Uncheck_Allow_Endpoints", "Allow Http can not be disabled until all endpoints are https. Make sure SCIM Connector is enabled to update an endpoint. Settings not saved."); } }
        public static SSErrorType SS_HTTPS_Not_Configure
        { get { return new SSErrorType("SS_HTTPS_Not_Configure", "Secret Server is not configured for HTTPS. Configure HTTPS on Secret Server before continuing."); } }
        public static SSErrorType Username_Required
        { get { return new SSErrorType("Username_Required", "Username required."); } }
        public static SSErrorType Password_Required
        { get { return new SSErrorType("Password_Required", "Password required."); } }
        public static SSErrorType Baseurl_Required
        { get { return new SSErrorType("Baseurl_Required", "Baseurl required."); } }
        /// <summary>
        /// Returns a string, not a descriptor: for baseUrl "ss.example" the result is "Login failed
        /// with ss.example."; a null baseUrl concatenates as empty, giving "Login failed with .".
        /// </summary>
        public static string SS_Login_Failed(string baseUrl)
        { return "Login failed with " + baseUrl + "."; }
        public static SSErrorType Access_Denied
        { get { return new SSErrorType("Access_Denied", "Login does not have permission to access SCIM Connector. Contact SCIM Connector owner for access."); } }
        public static SSErrorType Application_Account_Missing_Permission
        { get { return new SSErrorType("Application_Account_Missing_Permission", "Application account is missing a required permission."); } }
        public static SSErrorType SS_Password_Expired
        { get { return new SSErrorType("SS_Password_Expired", "Secret Server password has expired.Please login to Secret Server to reset your password."); } }
        /// <summary>
        /// Dns.GetHostName runs on each read, so for host "web01" the message reads "A folder (SCIM
        /// web01) already exists..."; a host-name lookup failure surfaces here as a
        /// SocketException. Type is again a full sentence.
        /// </summary>
        public static SSErrorType API_FolderAlreadyExist
        { get { return new SSErrorType("A folder with this name already exists at this level.", "A folder (SCIM " + Dns.GetHostName() + ") already exists. But current scim application user doesn't have enough permission to grant access to this folder."); } }
        public static SSErrorType Failed_To_Fetch_Sites
        { get { return new SSErrorType("Failed_To_Fetch_Sites", "Failed to fetch sites from secret server."); } }
        public static SSErrorType PlatformLoginError
        { get { return new SSErrorType("PlatformLoginError", "Unable to authenticate user on pltaform."); } }
        /// <summary>
        /// The property name differs from the stored Type "UnauthenticatedUserError", so code
        /// matching on Type must use the latter.
        /// </summary>
        public static SSErrorType UnauthenticatedUser
        { get { return new SSErrorType("UnauthenticatedUserError", "Need to login first to configure secret server."); } }
    }
}
