/*
 * Signs a user into a Secret Server endpoint and returns either an AppUser or an SSErrorType
 * through a dynamic result, so callers must check which type came back. GetUserByCredentials first
 * looks up a stored endpoint for the requested base URL and settles the HTTP/HTTPS choice against
 * Startup.SSHttpsEnabled. It then validates the scheme, updates web configuration or probes HTTPS,
 * and requests a token through HTTPClientHelper. With a token, it either registers the endpoint
 * through SaveSSEndpoint or checks that its stored secret is still readable. Most failure paths
 * write a message through LogManager before returning the matching SSErrorType.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Helpers;
using SCIM.Models;
using SecretServer.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace SCIM.Services
{
    /// <summary>
    /// This class provides helper for all API utils
    /// </summary>
    public class LoginService
    {
        #region "============Private Members============"
        /// <summary>
        /// Read app settings
        /// </summary>
        private readonly ConfigManager _configManager;

        /// <summary>
        /// Helps in generating HttpclientReqeust
        /// </summary>
        private readonly HTTPClientHelper? _httpClientHelper;
        #endregion

        #region "============Constructors============"
        /// <summary>
        /// Initializes a new instance of the <see cref="LoginService"/> class. 
        /// </summary>
        /// <param name="configManager"></param>
        public LoginService(ConfigManager configManager, HTTPClientHelper? httpClientHelper)
        {
            _configManager = configManager;
            _httpClientHelper = httpClientHelper;
        }
        #endregion

        #region "============Public Functions============"
        /// <summary>
        /// This method used to login into SS and get User access token
        /// </summary>
        /// <param name="loginModel"></param>
        /// <returns></returns>
        public async Task<dynamic?> GetUserByCredentials(Login? loginModel)
        {
            var ss_End_Points = await _configManager.GetSSEndpoints();
            // Both sides are upper-cased with the invariant culture, so base URLs that differ only
            // in letter case match the same stored endpoint; loginModel and its BaseUrl are
            // assumed non-null here.
            var ss_EndPoint = ss_End_Points.Find(u => u.BaseURI.ToUpperInvariant() == loginModel!.BaseUrl!.ToUpperInvariant());
            if(ss_EndPoint != null)
            {
                if (loginModel!.AllowHttp)
                {
                    // For an endpoint already stored, a caller asking for HTTP overwrites the
                    // HTTPS flag for that URL with false.
                    Startup.SSHttpsEnabled[loginModel.BaseUrl!] = !loginModel.AllowHttp;
                }
                else
                {
                    // Otherwise the flag stored for this URL decides, so a known endpoint keeps
                    // its earlier scheme even if the caller sent AllowHttp false.
                    loginModel.AllowHttp = !Startup.SSHttpsEnabled[loginModel.BaseUrl!];
                }
            }
            // Scheme and AllowHttp must agree: https with HTTP allowed gives
            // SS_HTTPS_Not_Configure, and http without HTTP allowed gives
            // SCIMConnector_Requires_HTTPS.
            if (loginModel!.Scheme == "https" && loginModel.AllowHttp)
            {
                 
                await LogManager.Add(SSErrorType.SS_HTTPS_Not_Configure.Message, HttpStatusCode.BadRequest, null);
                return SSErrorType.SS_HTTPS_Not_Configure;
            }
            else if(loginModel!.Scheme == "http" && !loginModel.AllowHttp)
            {
                await LogManager.Add(SSErrorType.SCIMConnector_Requires_HTTPS.Message, HttpStatusCode.BadRequest, null);
                return SSErrorType.SCIMConnector_Requires_HTTPS;
            }
            
            // The HTTPS flag for this URL is stored only after the scheme checks above have
            // passed.
            ConfigManager.SetSShttpsValue(loginModel.BaseUrl!, !loginModel.AllowHttp);
            
            if (loginModel!.AllowHttp)
            {
                // An HTTP login needs Allow_Endpoint_HTTP set to "true" in the web configuration,
                // and if that write fails the login stops with Web_Config_Failed.
                var config = await ConfigManager.GetWebConfigurationSetting();
                config.Allow_Endpoint_HTTP = "true";
                var updateResult = await ConfigManager.UpdateWebConfigurationSetting(config);
                if (!updateResult)
                {
                    await LogManager.Add(SSErrorType.Web_Config_Failed.Message, HttpStatusCode.BadRequest, null);
                    return SSErrorType.Web_Config_Failed;
                }
            }
            else if(!(await ConfigManager.CheckSSHttpsUrl(loginModel.BaseUrl!)))
            {
                await LogManager.Add(SSErrorType.SS_HTTPS_Not_Configure.Message, HttpStatusCode.BadRequest, null);
                return SSErrorType.SS_HTTPS_Not_Configure;
            }

            // A false result from CreateDefault is reported as a server folder permission error
            // before any network call is made.
            if(!(_configManager.CreateDefault("")))
            {
                await LogManager.Add(SSErrorType.Server_Folder_Permission.Message, HttpStatusCode.BadRequest, null);
                return SSErrorType.Server_Folder_Permission;
            }

            var http_GateWayUrl = loginModel.AllowHttp ? "http://" : "https://";
            var platformUrl = string.Empty;
            // The platform URL gets the same prefix only when one was supplied; otherwise an empty
            // string is passed on.
            if (!string.IsNullOrEmpty(loginModel!.PlatformUrl))
            {
                platformUrl = http_GateWayUrl + loginModel.PlatformUrl;
            }

            // Called with the same base and platform URLs that GetToken receives next, so it runs
            // first for this endpoint.
            _httpClientHelper?.ResetSecretServerToken(http_GateWayUrl + loginModel!.BaseUrl, platformUrl);

            var response = await _httpClientHelper!.GetToken(http_GateWayUrl + loginModel!.BaseUrl, loginModel.UserName!, loginModel.Domain!, loginModel.Password!, platformUrl);

            if (response.IsSuccessStatusCode)
            {
                // A URL with no stored endpoint, or a stored one whose SecretId is null or 0, is
                // treated as new and registered by SaveSSEndpoint.
                if (ss_EndPoint == null || ss_EndPoint.SecretId == 0 || ss_EndPoint.SecretId == null)
                {
                    return await SaveSSEndpoint(loginModel!, http_GateWayUrl, platformUrl);
                }
                else if(ss_EndPoint.SecretId > 0)
                {
                    // Reads the stored secret by id with the new token; the URL is the prefix, the
                    // stored BaseURI, SS_SecretByIDUrl and the id joined together.
                    var credentialsResponse = await _httpClientHelper!.GetURI(new Uri(http_GateWayUrl + ss_EndPoint.BaseURI + ScimConstants.SS_URL.SS_SecretByIDUrl + ss_EndPoint.SecretId.ToString()), http_GateWayUrl + ss_EndPoint.BaseURI, platformUrl);

                    var resultResponseStr = await credentialsResponse.Content.ReadAsStringAsync();
                    // Serializing the body string wraps it as a JSON string literal with quotes
                    // and escapes, and the Contains checks below still find error codes inside it.
                    var resultString = JsonConvert.SerializeObject(resultResponseStr);

                    if (credentialsResponse.IsSuccessStatusCode)
                    {
                        // A success status whose body still carries this code is reported as a
                        // secret permission problem.
                        if (resultString.Contains("API_SecretAccessApprovalDenied"))
                        {
                            await LogManager.Add(SSErrorType.SecretRequiredPermission.Message, HttpStatusCode.BadRequest, null);
                            return new SSErrorType(SSErrorType.SecretRequiredPermission.Type, SSErrorType.SecretRequiredPermission.Message, "");
                        }
                        else
                        {
                            // The secret was readable, so the threshold for this URL is reset to 0
                            // and an Admin AppUser with a fresh Guid id is returned; here UserName
                            // holds the login name.
                            ConfigManager.SetThresholdValue(loginModel.BaseUrl!, 0);
                            var user = new AppUser
                            {
                                Id = Convert.ToString(Guid.NewGuid()),
                                UserName = loginModel.UserName,
                                Role = "Admin",
                                FirstName = loginModel.UserName
                            };
                            return user;
                        }
                    }
                    else if (credentialsResponse.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // A 403 on the secret read is reported as an expired Secret Server
                        // password.
                        await LogManager.Add(SSErrorType.SS_Password_Expired.Message, HttpStatusCode.Forbidden, credentialsResponse);
                        return new SSErrorType(SSErrorType.SS_Password_Expired.Type, SSErrorType.SS_Password_Expired.Message, "");
                    }
                    else if (resultString.Contains("API_AccessDenied"))
                    {
                        // On API_AccessDenied the stored endpoint is removed and registered again
                        // under the current login; only if removal returns false is Access_Denied
                        // returned.
                        if (await _configManager.RemoveSSEndpoint(ss_EndPoint.Id))
                        {
                            return await SaveSSEndpoint(loginModel!, http_GateWayUrl, platformUrl);
                        }

                        await LogManager.Add(SSErrorType.Access_Denied.Message, HttpStatusCode.BadRequest, credentialsResponse);
                        return new SSErrorType(SSErrorType.Access_Denied.Type, SSErrorType.Access_Denied.Message, "");
                    }
                    else if (resultString.Contains("API_SecretAccessApprovalDenied"))
                    {
                        // This check is reached only when the status is neither success nor 403
                        // and the body lacks API_AccessDenied.
                        await LogManager.Add(SSErrorType.SecretRequiredPermission.Message, HttpStatusCode.BadRequest, credentialsResponse);
                        return new SSErrorType(SSErrorType.SecretRequiredPermission.Type, SSErrorType.SecretRequiredPermission.Message, "");
                    }
                    else if (credentialsResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        // This 503 on the secret read returns without writing a log entry.
                        return SSErrorType.ServiceUnavailable;
                    }
                    else
                    {
                        // Any other failed secret read is reported as SecretDeleted.
                        return new SSErrorType(SSErrorType.SecretDeleted.Type, SSErrorType.SecretDeleted.Message, "");
                    }
                }
                else
                    return new SSErrorType(SSErrorType.Unauthorized.Type, SSErrorType.Unauthorized.Message + " or secret not available.", "");

            }
            else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // A 503 from the token request is logged with the response and returned as
                // ServiceUnavailable.
                await LogManager.Add(SSErrorType.ServiceUnavailable.Message, HttpStatusCode.ServiceUnavailable, response);
                return SSErrorType.ServiceUnavailable;
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                var result = await response.Content.ReadAsStringAsync();

                // A 400 body is parsed as JSON, and only an error value of exactly "Invalid
                // grant_type" maps to SS_Requires_HTTPS.
                var responseResult = JsonConvert.DeserializeObject<JObject>(result);

                if (Convert.ToString(responseResult["error"]) == "Invalid grant_type")
                {
                    await LogManager.Add(SSErrorType.SS_Requires_HTTPS.Message, HttpStatusCode.BadRequest, response);
                    return SSErrorType.SS_Requires_HTTPS;
                }
                else
                {
                    // Other 400 responses are logged with the full prefixed URL and returned as
                    // Unauthorized.
                    await LogManager.Add(SSErrorType.SS_Login_Failed(http_GateWayUrl + loginModel.BaseUrl), HttpStatusCode.BadRequest, response);
                    return SSErrorType.Unauthorized;
                }
            }
            else
            {
                // Any other token status is handled the same way as a non-grant 400.
                await LogManager.Add(SSErrorType.SS_Login_Failed(http_GateWayUrl + loginModel.BaseUrl), HttpStatusCode.BadRequest, response);
                return SSErrorType.Unauthorized;
            }
            #endregion
        }

        public async Task<dynamic?> SaveSSEndpoint(Login loginModel, string method, string platformUrl = "")
        {
            // Fetches the current user's details with the token obtained in GetUserByCredentials.
            var response = await _httpClientHelper!.GetURI(new Uri(method + loginModel!.BaseUrl + ScimConstants.SS_URL.SS_CurrentUser), method + loginModel!.BaseUrl, platformUrl);

            if (response.IsSuccessStatusCode)
            {
                var responsestr = await response.Content.ReadAsStringAsync();
                var resultResponse = JsonConvert.DeserializeObject<SecretServerCurrentUserRequestResponse>(responsestr);

                // Only a permission list containing an entry named SS_Admin_Permission lets the
                // endpoint be saved; any other list gives NotAdmin, and a missing list is assumed
                // not to happen.
                if (resultResponse!.Permissions!.Exists(x => x.Name == ScimConstants.SS_URL.SS_Admin_Permission))
                {
                    await LogManager.Add($"User {loginModel.UserName} logged into Secret Server {method + loginModel.BaseUrl}.",
                            HttpStatusCode.OK, null);
                    // The saved endpoint holds only the unprefixed base URL and the platform URL
                    // as entered, and no SecretId is set here.
                    var settingdata = new SSEndpoint();
                    settingdata.BaseURI = loginModel.BaseUrl;
                    settingdata.PlatformURL = loginModel.PlatformUrl;                                        
                    await _configManager.AddSSEndpoint(settingdata);

                    // Unlike the stored-secret path, UserName is set to the base URL while
                    // FirstName holds the login name.
                    var user = new AppUser
                    {
                        Id = Convert.ToString(Guid.NewGuid()),
                        UserName = loginModel.BaseUrl,
                        Role = "Admin",
                        FirstName = loginModel.UserName
                    };

                    // The threshold for this URL is reset to 0 before the user is returned.
                    ConfigManager.SetThresholdValue(loginModel.BaseUrl!, 0);
                    return user;
                }
                else
                {
                    await LogManager.Add(SSErrorType.NotAdmin.Message, HttpStatusCode.BadRequest, null);
                    return new SSErrorType(SSErrorType.NotAdmin.Type, SSErrorType.NotAdmin.Message, "");
                }
            }
            else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                await LogManager.Add(SSErrorType.ServiceUnavailable.Message, HttpStatusCode.ServiceUnavailable, response);
                return SSErrorType.ServiceUnavailable;
            }
            else
            {
                // The body is parsed only if it is JSON, and a JsonReaderException is swallowed so
                // responseResult stays null.
                var result = await response.Content.ReadAsStringAsync();
                JObject? responseResult = null;
                try { responseResult = JsonConvert.DeserializeObject<JObject>(result); } catch (JsonReaderException) { }
                // The message comes from "message", then "error", then the reason phrase; for
                // example a body {"error":"x"} without "message" yields "x".
                var message = Convert.ToString(responseResult?["message"] ?? responseResult?["error"] ?? response.ReasonPhrase);
                // Every failure on this path is typed "Forbidden", whatever the real status was,
                // and is logged as BadRequest.
                var ssResponse = new SSErrorType("Forbidden", message, "");

                await LogManager.Add(ssResponse.Message, HttpStatusCode.BadRequest, response);
                return ssResponse;
            }
        }
    }
}
