/*
 * Keeps the service's configuration in appsettings.json and lets callers read and change it.
 * Scalar settings are read through the injected IConfiguration, while an encrypted JSON blob under
 * the "Configurations" key holds endpoints, app users, languages and settings. Every mutator runs
 * the same cycle: GetConfigurations decrypts the blob, DeSerializeConfiguration turns it into a
 * Configurations object, the list is changed, and SerializeConfiguration plus UpdateConfigurations
 * encrypt and write it back and then reload the configuration root. In a high-availability setup,
 * file paths point at the shared folder instead of the local one. Static helpers check and rewrite
 * the web settings, turn error responses into SSErrorType values, probe HTTPS/HTTP reachability
 * and record per-base-URL state in Startup dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SecretServer.Model;
using SCIM.Controllers;
using SCIM.Helpers;
using SCIM.Models;
using scim;


namespace SCIM
{
    public class ConfigManager
    {
        /// <summary>
        /// Must be an IConfigurationRoot at runtime, because ReloadConfigurations casts it to one.
        /// </summary>
        private readonly IConfiguration _configuration;
        private const string Key = "configDECString";
        // the service's one ConfigManager (a DI singleton), for the static app-user calls of the classic handlers
        internal static ConfigManager Instance { get; private set; }

        /// <summary>
        /// Every construction replaces Instance, including the one made inside SSEndpoint. The
        /// static app-user methods go through Instance, so they throw NullReferenceException if no
        /// ConfigManager has been built yet.
        /// </summary>
        public ConfigManager(IConfiguration configuration)
        {
            _configuration = configuration;
            Instance = this;
        }
        private static string CertificateName => ScimConstants.ApplicationSettings.CERT_NAME;
        public static bool isSSHTTPS { get; set; } = false;
        /// <summary>
        /// Falls back to the content root when no path is configured. Path.Combine with a single
        /// argument returns that argument unchanged.
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                string filePath = ScimConstants.ApplicationSettings.CONFIG_FILE_PATH;
                if (string.IsNullOrEmpty(filePath))
                {
                    return Path.Combine(ScimConstants.ContentRootPath);
                }
                else
                {
                    return filePath;
                }
            }
        }

        public static string ConfigFileName
        {
            get
            {
                return ScimConstants.ApplicationSettings.CONFIG_FILE_NAME;
            }
        }

        /// <summary>
        /// The key and IV given to CryptoEngine for the Configurations blob. The pair read here
        /// must match the one used when UpdateConfigurations wrote the blob, or GetConfigurations
        /// cannot read it back.
        /// </summary>
        public string IV => _configuration.GetValue<string>("IV");

        public string KEY => _configuration.GetValue<string>("KEY");

        /// <summary>
        /// Each typed getter reads the configuration on every call, so after ReloadConfigurations
        /// it reflects the rewritten file. A missing key yields the type default (0, false or
        /// null).
        /// </summary>
        public int BULK_MAX_OPERATIONS => _configuration.GetValue<int>("BULK_MAX_OPERATIONS");

        public int BULK_MAX_PAYLOAD => _configuration.GetValue<int>("BULK_MAX_PAYLOAD");

        public int EXPIRY_TOKEN_TIME_MIN => _configuration.GetValue<int>("EXPIRY_TOKEN_TIME_MIN");

        public int NON_EXPIRY_TOKEN_TIME_DAYS => _configuration.GetValue<int>("NON_EXPIRY_TOKEN_TIME_DAYS");

        public bool Allow_Endpoint_HTTP => _configuration.GetValue<bool>("Allow_Endpoint_HTTP");

        public bool SCIM_Connector_Disabled => _configuration.GetValue<bool>("SCIM_Connector_Disabled");

        public int SCIM_Threshold => _configuration.GetValue<int>("SCIM_Threshold");
        public bool Is_Emailid_Optional => _configuration.GetValue<bool>("Is_Emailid_Optional");
        public bool Fetch_User_Roles => _configuration.GetValue<bool>("Fetch_User_Roles");
        public bool SkipSSLCheck => _configuration.GetValue<bool>("SkipSSLCheck");
        public bool Fetch_User_Groups => _configuration.GetValue<bool>("Fetch_User_Groups");
        public string LOG_FREQUENCY => _configuration.GetValue<string>("LOG_FREQUENCY");

        public bool Is_Verbose_Logging => _configuration.GetValue<bool>("Is_Verbose_Logging");

        public string UPDATE_CHECK_URL => _configuration.GetValue<string>("UPDATE_CHECK_URL");



        /// <summary>
        /// Seeds an encrypted default blob only when the file's Configurations value is empty, so
        /// an existing blob is never overwritten. The path defaults to "appsettings.json" relative
        /// to the working directory, and a high-availability setup ignores the argument entirely.
        /// Returns false when the file is missing or when any step throws; the exception message is
        /// logged. If the file has no Configurations property at all, the dynamic read throws, and
        /// that also ends as false.
        /// </summary>
        public bool CreateDefault(string fileName = "")
        {
            bool returnval = true;
            string actualFileName = string.IsNullOrEmpty(fileName) ? "appsettings.json" : fileName;
            actualFileName = Program.IsHighAvailabilitySetup ? Path.Combine(Program.SharedFolderPath, "appsettings.json") : actualFileName;

            if (System.IO.File.Exists(actualFileName))
            {
                try
                {
                    // The defaults are encrypted before the file is read, so a failure in either
                    // step lands in the same catch.
                    string text = Defaults().Trim().ToString();
                    string configString = CryptoEngine.Encrypt(text, KEY, IV);
                    string jsonFile = File.ReadAllText(actualFileName);
                    var settings = new JsonSerializerSettings();
                    settings.Converters.Add(new ExpandoObjectConverter());
                    settings.Converters.Add(new StringEnumConverter());
                    // Deserializing into an ExpandoObject keeps every other key in the file, so
                    // the rewrite changes only the Configurations value.
                    dynamic Configurations = JsonConvert.DeserializeObject<ExpandoObject>(jsonFile, settings);
                    if (string.IsNullOrEmpty(Configurations.Configurations))
                    {
                        Configurations.Configurations = configString;
                        string config_string = JsonConvert.SerializeObject(Configurations, Formatting.Indented, settings);
                        File.WriteAllText(actualFileName, config_string);
                        // Without the reload, IConfiguration would keep serving the old, empty
                        // blob.
                        ReloadConfigurations();
                    }

                }
                catch (Exception ex)
                {
                    returnval = false;
                    Log logMsg = new Log();
                    logMsg.Message = ex.Message;
                    LogManager.WriteToFile(logMsg);
                }
            }
            else
            {
                returnval = false;
            }
            return returnval;

        }

        /// <summary>
        /// Builds a Configurations object with one ENG language that has no labels and a Daily log
        /// frequency, and returns it as indented JSON. All other members keep whatever the
        /// Configurations class initializes them to.
        /// </summary>
        private static string Defaults()
        {

            var configuration = new Configurations();

            var ENG = new Language
            {
                Name = "ENG",
                Labels = new List<Label>{
                }
            };
            configuration.Languages.Add(ENG);
            configuration.Settings.LogFrequency = Helpers.LogFrequency.Daily;
            return JObject.FromObject(configuration).ToString();
        }

        /// <summary>
        /// Reads the in-memory section first. Only when that gives nothing does it parse the file
        /// directly, which picks up a blob written since the last reload. When the file has no
        /// blob, it seeds defaults through CreateDefault and returns the default JSON straight away
        /// instead of re-reading. When no file exists, it returns an empty string.
        /// </summary>
        internal async Task<string> GetConfigurations()
        {
            IConfigurationSection configurationSection = _configuration.GetSection("Configurations");
            string decryptedData = !string.IsNullOrEmpty(configurationSection.Value) ? CryptoEngine.Decrypt(configurationSection.Value, KEY, IV) : "";
            if (string.IsNullOrEmpty(decryptedData))
            {
                // This path uses ConfigFilePath, whereas the CreateDefault() call below, given no
                // argument, resolves "appsettings.json" against the working directory.
                string actualFilePath = Program.IsHighAvailabilitySetup ? Path.Combine(Program.SharedFolderPath, "appsettings.json") : Path.Combine(ConfigFilePath, "appsettings.json");
                if (File.Exists(actualFilePath))
                {
                    string jsonData = await System.IO.File.ReadAllTextAsync(path: actualFilePath);
                    var configObject = JObject.Parse(jsonData);
                    var configurationsValue = (string)configObject["Configurations"];

                    if (string.IsNullOrEmpty(configurationsValue))
                    {
                        CreateDefault();
                        return Defaults().Trim().ToString();
                    }
                    else
                    {
                        return CryptoEngine.Decrypt(configurationsValue, KEY, IV);
                    }
                }
            }

            // An empty string here makes DeSerializeConfiguration return null in the callers.
            return decryptedData;
        }
        /// <summary>
        /// Replaces the whole encrypted blob with the given JSON; it does not merge. Returns false
        /// without writing when the file is absent. IO and parse exceptions are not caught here and
        /// propagate to the caller.
        /// </summary>
        public async Task<bool> UpdateConfigurations(string json)
        {

            string filePath = Program.IsHighAvailabilitySetup ? Path.Combine(Program.SharedFolderPath, "appsettings.json") : Path.Combine(ConfigFilePath, "appsettings.json");

            if (System.IO.File.Exists(filePath))
            {
                string jsonData = await System.IO.File.ReadAllTextAsync(path: filePath);
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new ExpandoObjectConverter());
                settings.Converters.Add(new StringEnumConverter());
                // Every other top-level key survives the round trip; only Configurations is
                // replaced.
                dynamic config = JsonConvert.DeserializeObject(jsonData, settings);
                config.Configurations = CryptoEngine.Encrypt(json, KEY, IV);
                string config_string = JsonConvert.SerializeObject(config, Formatting.Indented, settings);
                await System.IO.File.WriteAllTextAsync(path: filePath, config_string);
                // Reloads so the next GetConfigurations sees the new blob through the section
                // rather than falling back to the file.
                ReloadConfigurations();
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Every read-modify-write method goes through this, so a malformed blob surfaces here as a
        /// Json.NET exception.
        /// </summary>
        public static Configurations DeSerializeConfiguration(string json)
        {
            return JsonConvert.DeserializeObject<Configurations>(json);
        }

        /// <summary>
        /// Produces compact JSON, which UpdateConfigurations then encrypts as it is.
        /// </summary>
        public static string SerializeConfiguration(Configurations configuration)
        {
            return JObject.FromObject(configuration)
                        .ToString(Formatting.None);
        }
        /// <summary>
        /// Normalizes stored base URIs that carry a scheme. Each call persists the change through
        /// its own read-modify-write. The returned list is the snapshot loaded on entry: removed
        /// entries are still in it, while rewritten entries show the stripped URI because they were
        /// changed in place.
        /// </summary>
        internal async Task<List<SSEndpoint>> GetSSEndpoints()
        {
            var configuration = DeSerializeConfiguration(await GetConfigurations());

            //update the baseurl without http/https
            foreach (SSEndpoint? endpoint in configuration.SSEndpoints)
            {
                if (endpoint.BaseURI.ToLower().StartsWith("http"))
                {
                    var baseUrl = RemoveHttp(endpoint.BaseURI);
                    var existingEndpoint = configuration.SSEndpoints.Find(x => (x.BaseURI.ToUpperInvariant() == (baseUrl.ToUpperInvariant())));
                    if (existingEndpoint != null)
                    {
                        await RemoveSSEndpoint(endpoint.Id);
                    }
                    else
                    {
                        endpoint.BaseURI = baseUrl;
                        await UpdateSSEndpoint(endpoint.Id, endpoint);
                    }
                }
            }


            return configuration.SSEndpoints;
        }

        /// <summary>
        /// Rejects an endpoint whose BaseURI exactly matches a stored one; this comparison is
        /// case-sensitive. Any Id or Role on the input is overwritten: Id with a new GUID and Role
        /// with Application. Returns null for a duplicate or when the file could not be written.
        /// </summary>
        internal async Task<SSEndpoint> AddSSEndpoint(SSEndpoint endpoint)
        {

            var configuration = DeSerializeConfiguration(await GetConfigurations());

            if (!configuration.SSEndpoints.Exists(ep => ep.BaseURI == endpoint.BaseURI))
            {

                endpoint.Id = Convert.ToString(Guid.NewGuid());
                endpoint.Role = Convert.ToString(Roles.Application);
                configuration.SSEndpoints.Add(endpoint);

                var result = await UpdateConfigurations(SerializeConfiguration(configuration).ToString());
                if (result)
                {
                    return endpoint;
                }
            }

            return null;
        }


        /// <summary>
        /// Removes the first entry with the id. Returns false when no entry matches or when the
        /// write reports failure.
        /// </summary>
        internal async Task<bool> RemoveSSEndpoint(string id)
        {

            var configuration = DeSerializeConfiguration(await GetConfigurations());

            if (configuration.SSEndpoints.Exists(ep => ep.Id == id))
            {

                configuration.SSEndpoints.Remove(configuration.SSEndpoints.Where(ep => ep.Id == id).FirstOrDefault());

                return await UpdateConfigurations(SerializeConfiguration(configuration).ToString());
            }

            return false;
        }

        /// <summary>
        /// Copies only the listed fields onto the stored entry; Id and any other members keep their
        /// stored values, and Role is always forced to Application. The lambda reassigns endpoint
        /// to the stored object, so a success returns the persisted instance rather than the
        /// caller's argument. Returns null if the id is unknown or the write fails.
        /// </summary>
        internal async Task<SSEndpoint> UpdateSSEndpoint(string id, SSEndpoint endpoint)
        {

            var configuration = DeSerializeConfiguration(await GetConfigurations());

            if (configuration.SSEndpoints.Exists(ep => ep.Id == id))
            {

                configuration.SSEndpoints.Where(ep => ep.Id == id).ToList().ForEach(existingEndpoint =>
                {
                    existingEndpoint.UserName = endpoint.UserName;
                    existingEndpoint.Password = endpoint.Password;
                    existingEndpoint.BaseURI = endpoint.BaseURI;
                    existingEndpoint.SecretId = endpoint.SecretId;
                    existingEndpoint.FolderId = endpoint.FolderId;
                    existingEndpoint.Role = Convert.ToString(Roles.Application);
                    existingEndpoint.SiteId = endpoint.SiteId;
                    existingEndpoint.Domain = endpoint.Domain;
                    existingEndpoint.PlatformURL = endpoint.PlatformURL;
                    endpoint = existingEndpoint;
                });
                var result = await UpdateConfigurations(SerializeConfiguration(configuration));

                if (result)
                {
                    return endpoint;
                }
            }

            return null;
        }

        /// <summary>
        /// Static entry points for app users; each one delegates file access to Instance.
        /// </summary>
        public static async Task<List<AppUser>> GetAppUsers()
        {
            var configuration = DeSerializeConfiguration(await Instance.GetConfigurations());
            return configuration.AppUsers;
        }

        /// <summary>
        /// Requires a non-empty UserName that no stored user already has, compared
        /// case-insensitively; for example, "Admin" is refused when "admin" exists. Any
        /// caller-supplied Id is replaced by a new GUID.
        /// </summary>
        public static async Task<AppUser> AddAppUser(AppUser user)
        {
            var configuration = DeSerializeConfiguration(await Instance.GetConfigurations());

            if (!string.IsNullOrEmpty(user.UserName) && !configuration.AppUsers.Exists(u => string.Equals(u.UserName, user.UserName, StringComparison.OrdinalIgnoreCase)))
            {
                user.Id = Convert.ToString(Guid.NewGuid());
                configuration.AppUsers.Add(user);

                if (await Instance.UpdateConfigurations(SerializeConfiguration(configuration)))
                {
                    return user;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies only UserName, FirstName and Role onto the stored user; all other fields keep
        /// their stored values. Returns null for a null argument, an unknown id or a failed write.
        /// </summary>
        public static async Task<AppUser> UpdateAppUser(string id, AppUser user)
        {
            var configuration = DeSerializeConfiguration(await Instance.GetConfigurations());
            var existingUser = configuration.AppUsers.Find(u => u.Id == id);

            if (user != null && existingUser != null)
            {
                existingUser.UserName = user.UserName;
                existingUser.FirstName = user.FirstName;
                existingUser.Role = user.Role;

                if (await Instance.UpdateConfigurations(SerializeConfiguration(configuration)))
                {
                    return existingUser;
                }
            }

            return null;
        }

        /// <summary>
        /// RemoveAll drops every user with the id. The file is rewritten only when at least one
        /// user was removed; otherwise the method returns false.
        /// </summary>
        public static async Task<bool> DeleteAppUser(string id)
        {
            var configuration = DeSerializeConfiguration(await Instance.GetConfigurations());

            if (configuration.AppUsers.RemoveAll(u => u.Id == id) > 0)
            {
                return await Instance.UpdateConfigurations(SerializeConfiguration(configuration));
            }

            return false;
        }

        internal async Task<AppSettings> GetSettings()
        {
            var configurations = DeSerializeConfiguration(await GetConfigurations());
            return configurations.Settings;
        }

        /// <summary>
        /// Replaces the whole Settings section with the argument. Members the caller left unset are
        /// not merged from the stored settings.
        /// </summary>
        internal async Task<AppSettings> AddSettings(AppSettings settings)
        {
            // import existing configurations
            var configurations = DeSerializeConfiguration(await GetConfigurations());

            //update the base configuration
            configurations.Settings = settings;

            // update the resulting file
            var result = await UpdateConfigurations(SerializeConfiguration(configurations));

            if (result)
            {
                return configurations.Settings;
            }

            return null;
        }




        /// <summary>
        /// Builds a fresh ConfigManager over the same configuration for the controller, which also
        /// makes that new object the static Instance.
        /// </summary>
        internal async Task<SSEndpoint> SSEndpoint(string baseUrl)
        {
            SSEndpointController endpointController = new SSEndpointController(new ConfigManager(_configuration));
            return await endpointController.GetSSEndpoint(baseUrl);
        }


        /// <summary>
        /// Turns a failed response into an SSErrorType and logs it. With a body, errorCode and
        /// message are read, and "error" is used when "message" is absent. The type
        /// API_SecretTypeCannotBeCreatedByUser is replaced by the predefined missing-permission
        /// error. An empty body gives ServiceUnavailable for 503, and otherwise an "Empty Response"
        /// error carrying the status code. A non-empty body that is not a JSON object makes the
        /// parse throw, and that exception is not caught here.
        /// </summary>
        public static async Task<SSErrorType> SSError(HttpResponseMessage response)
        {

            string content = response.Content != null ? await response.Content.ReadAsStringAsync() : null;
            if (!string.IsNullOrEmpty(content))
            {
                JObject ssError = JsonConvert.DeserializeObject<JObject>(content);
                var errorMsg = new SSErrorType(Convert.ToString(ssError["errorCode"]), Convert.ToString(ssError["message"] ?? ssError["error"]), "");
                if (errorMsg.Type == "API_SecretTypeCannotBeCreatedByUser")
                {
                    await LogManager.Add(SSErrorType.Application_Account_Missing_Permission.Message, HttpStatusCode.BadRequest, null);
                    return SSErrorType.Application_Account_Missing_Permission;
                }
                await LogManager.Add(errorMsg.Message, response.StatusCode, response);
                return errorMsg;
            }
            else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                await LogManager.Add(SSErrorType.ServiceUnavailable.Message, response.StatusCode, null);
                return SSErrorType.ServiceUnavailable;
            }
            else
            {
                SSErrorType errorMsg = new SSErrorType("", "Empty Response", Convert.ToString(response.StatusCode));
                await LogManager.Add(errorMsg.Message, response.StatusCode, null);
                return errorMsg;
            }

        }

        /// <summary>
        /// Reads appsettings.json from the shared folder or the working directory, not from
        /// ConfigFilePath. Each setting is checked against its allowed range or values; a missing
        /// or invalid one is replaced by its default and marks the file for rewriting. If the file
        /// does not exist, every property is null, so every default applies and the rewrite fails
        /// inside UpdateWebConfigurationSetting.
        /// </summary>
        public static async Task<WebConfigSettings> GetWebConfigurationSetting()
        {
            bool requireUpdate = false;
            ApplicationSettings appsetting = new ApplicationSettings();

            string jsonFile = Program.IsHighAvailabilitySetup ? Path.Combine(Program.SharedFolderPath, "appsettings.json") : Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");

            if (System.IO.File.Exists(jsonFile))
            {
                string filecontent = await System.IO.File.ReadAllTextAsync(path: jsonFile);
                appsetting = Newtonsoft.Json.JsonConvert.DeserializeObject<ApplicationSettings>(filecontent);
            }

            var configsetting = new WebConfigSettings();

            requireUpdate = false;
            // The same out variable value is reused by each numeric check. Allowed range is 1 to
            // 1000. Example: "1500" parses, fails the check value >= 1001, and becomes "1000" with
            // requireUpdate set; "abc" fails TryParse and takes the same path.
            if (string.IsNullOrEmpty(appsetting.BULK_MAX_OPERATIONS) || int.TryParse(appsetting.BULK_MAX_OPERATIONS, out int value) == false || value <= 0 || value >= 1001)
            {
                configsetting.BULK_MAX_OPERATIONS = "1000";
                requireUpdate = true;
            }
            else
            {
                configsetting.BULK_MAX_OPERATIONS = Convert.ToString(appsetting.BULK_MAX_OPERATIONS);
            }

            // Allowed range is 1 to 1048576 (1024 × 1024); anything outside it becomes the
            // maximum.
            if (string.IsNullOrEmpty(appsetting.BULK_MAX_PAYLOAD) || int.TryParse(appsetting.BULK_MAX_PAYLOAD, out value) == false || value <= 0 || value >= 1048577)
            {
                configsetting.BULK_MAX_PAYLOAD = "1048576";
                requireUpdate = true;
            }
            else
            {
                configsetting.BULK_MAX_PAYLOAD = Convert.ToString(appsetting.BULK_MAX_PAYLOAD);
            }

            // Allowed range is 1 to 60 minutes, with 60 as the default; for example, "0" becomes
            // "60".
            if (string.IsNullOrEmpty(appsetting.EXPIRY_TOKEN_TIME_MIN) || int.TryParse(appsetting.EXPIRY_TOKEN_TIME_MIN, out value) == false || value <= 0 || value >= 61)
            {
                configsetting.EXPIRY_TOKEN_TIME_MIN = "60";
                requireUpdate = true;
            }
            else
            {
                configsetting.EXPIRY_TOKEN_TIME_MIN = Convert.ToString(appsetting.EXPIRY_TOKEN_TIME_MIN);
            }
            // Allowed range is 1 to 730 days, with 730 as the default.
            if (string.IsNullOrEmpty(appsetting.NON_EXPIRY_TOKEN_TIME_DAYS) || int.TryParse(appsetting.NON_EXPIRY_TOKEN_TIME_DAYS, out value) == false || value <= 0 || value >= 731)
            {
                configsetting.NON_EXPIRY_TOKEN_TIME_DAYS = "730";
                requireUpdate = true;
            }
            else
            {
                configsetting.NON_EXPIRY_TOKEN_TIME_DAYS = Convert.ToString(appsetting.NON_EXPIRY_TOKEN_TIME_DAYS);
            }
            // Accepts weekly, daily or hourly in any case and keeps the original casing; anything
            // else becomes "Hourly".
            if (string.IsNullOrEmpty(appsetting.LOG_FREQUENCY) || (appsetting.LOG_FREQUENCY.ToLower() != "weekly" && appsetting.LOG_FREQUENCY.ToLower() != "daily" && appsetting.LOG_FREQUENCY.ToLower() != "hourly"))
            {
                configsetting.LOG_FREQUENCY = "Hourly";
                requireUpdate = true;
            }
            else
            {
                configsetting.LOG_FREQUENCY = appsetting.LOG_FREQUENCY;
            }
            // Allowed range is 1 to 20, with 20 as the default.
            if (string.IsNullOrEmpty(appsetting.SCIM_Threshold) || int.TryParse(appsetting.SCIM_Threshold, out value) == false || value <= 0 || value >= 21)
            {
                configsetting.SCIM_Threshold = "20";
                requireUpdate = true;
            }
            else
            {
                configsetting.SCIM_Threshold = Convert.ToString(appsetting.SCIM_Threshold);
            }
            // The boolean settings accept "true" or "false" in any case and keep them as written,
            // so "TRUE" stays "TRUE". Any other text becomes "false".
            if (string.IsNullOrEmpty(appsetting.Allow_Endpoint_HTTP) || (appsetting.Allow_Endpoint_HTTP.ToLower() != "true" && appsetting.Allow_Endpoint_HTTP.ToLower() != "false"))
            {
                configsetting.Allow_Endpoint_HTTP = "false";
                requireUpdate = true;
            }
            else
            {
                configsetting.Allow_Endpoint_HTTP = appsetting.Allow_Endpoint_HTTP;
            }

            if (string.IsNullOrEmpty(appsetting.SCIM_Connector_Disabled) || (appsetting.SCIM_Connector_Disabled.ToLower() != "true" && appsetting.SCIM_Connector_Disabled.ToLower() != "false"))
            {
                configsetting.SCIM_Connector_Disabled = "false";
                requireUpdate = true;
            }
            else
            {
                configsetting.SCIM_Connector_Disabled = appsetting.SCIM_Connector_Disabled;
            }
            if (string.IsNullOrEmpty(appsetting.Is_Emailid_Optional) || (appsetting.Is_Emailid_Optional.ToUpper() != "TRUE" && appsetting.Is_Emailid_Optional.ToUpper() != "FALSE"))
            {
                configsetting.Is_Emailid_Optional = "false";
                requireUpdate = true;
            }
            else
            {
                configsetting.Is_Emailid_Optional = appsetting.Is_Emailid_Optional;
            }

            if (string.IsNullOrEmpty(appsetting.Fetch_User_Roles) || (appsetting.Fetch_User_Roles.ToUpper() != "TRUE" && appsetting.Fetch_User_Roles.ToUpper() != "FALSE"))
            {
                configsetting.Fetch_User_Roles = "false";
                requireUpdate = true;
            }
            else
            {
                configsetting.Fetch_User_Roles = appsetting.Fetch_User_Roles;
            }

            if (string.IsNullOrEmpty(appsetting.Fetch_User_Groups) || (appsetting.Fetch_User_Groups.ToUpper() != "TRUE" && appsetting.Fetch_User_Groups.ToUpper() != "FALSE"))
            {
                configsetting.Fetch_User_Groups = "false";
                requireUpdate = true;
            }
            else
            {
                configsetting.Fetch_User_Groups = appsetting.Fetch_User_Groups;
            }

            if (string.IsNullOrEmpty(appsetting.Is_Verbose_Logging) || (appsetting.Is_Verbose_Logging.ToUpper() != "TRUE" && appsetting.Is_Verbose_Logging.ToUpper() != "FALSE"))
            {
                configsetting.Is_Verbose_Logging = "false";
                requireUpdate = true;
            }
            else
            {
                configsetting.Is_Verbose_Logging = appsetting.Is_Verbose_Logging;
            }

            // The rewrite writes back every setting, valid ones included, but only when at least
            // one value was defaulted.
            if (requireUpdate == true)
            {
                await UpdateWebConfigurationSetting(configsetting);
            }

            return await Task.FromResult(configsetting);
        }

        /// <summary>
        /// Writes the checked values into the file as real JSON numbers and booleans, so the typed
        /// getters' GetValue&lt;int&gt; and GetValue&lt;bool&gt; can read them. Convert.ToBoolean
        /// accepts any casing, and Convert.ToInt32 turns null into 0. Any exception, such as a
        /// missing file or non-numeric text, is logged as Web_Config_Failed and returned as false.
        /// ReloadConfigurations is not called here.
        /// </summary>
        public static async Task<bool> UpdateWebConfigurationSetting(WebConfigSettings config)
        {
            try
            {
                string jsonFile = Program.IsHighAvailabilitySetup ? Path.Combine(Program.SharedFolderPath, "appsettings.json") : Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
                string filecontent = await System.IO.File.ReadAllTextAsync(path: jsonFile);
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new ExpandoObjectConverter());
                settings.Converters.Add(new StringEnumConverter());
                dynamic configjson = JsonConvert.DeserializeObject<ExpandoObject>(filecontent, settings);

                configjson.BULK_MAX_OPERATIONS = Convert.ToInt32(config.BULK_MAX_OPERATIONS);
                configjson.BULK_MAX_PAYLOAD = Convert.ToInt32(config.BULK_MAX_PAYLOAD);
                configjson.EXPIRY_TOKEN_TIME_MIN = Convert.ToInt32(config.EXPIRY_TOKEN_TIME_MIN);
                configjson.NON_EXPIRY_TOKEN_TIME_DAYS = Convert.ToInt32(config.NON_EXPIRY_TOKEN_TIME_DAYS);
                configjson.LOG_FREQUENCY = config.LOG_FREQUENCY;
                configjson.Allow_Endpoint_HTTP = Convert.ToBoolean(config.Allow_Endpoint_HTTP);
                configjson.SCIM_Connector_Disabled = Convert.ToBoolean(config.SCIM_Connector_Disabled);
                configjson.SCIM_Threshold = Convert.ToInt32(config.SCIM_Threshold);
                configjson.Is_Emailid_Optional = Convert.ToBoolean(config.Is_Emailid_Optional);
                configjson.Fetch_User_Roles = Convert.ToBoolean(config.Fetch_User_Roles);
                configjson.Fetch_User_Groups = Convert.ToBoolean(config.Fetch_User_Groups);
                configjson.Is_Verbose_Logging = Convert.ToBoolean(config.Is_Verbose_Logging);
                string config_string = JsonConvert.SerializeObject(configjson, Formatting.Indented, settings);
                await System.IO.File.WriteAllTextAsync(path: jsonFile, config_string);
                return true;
            }
            catch (Exception ex)
            {
                await LogManager.Add(SSErrorType.Web_Config_Failed.Message, HttpStatusCode.BadRequest, null);
                return false;
            }
        }

        /// <summary>
        /// The prefix comes from the single static isSSHTTPS flag, not from any per-endpoint value.
        /// </summary>
        public static async Task<string> GetMethod()
        {
            string prefix = isSSHTTPS ? "https://" : "http://";
            return await Task.FromResult(prefix);
        }

        public static async Task<bool> CheckSSHttpsUrl(string baseUrl)
        {
            try
            {
                var httpsWebRequest = (HttpWebRequest)WebRequest.Create("https://" + baseUrl);
                using var httpsResponse = (HttpWebResponse)httpsWebRequest.GetResponse();
                if (httpsResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    return await CheckSSHttpUrl(baseUrl); //Call the http based url
                }
                else
                {
                    var statusCode = httpsResponse.StatusCode;
                }
                return true;
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ConnectFailure || (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    return await CheckSSHttpUrl(baseUrl); //Call the http based url
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns false only when plain HTTP answers 200; any other status or any exception gives
        /// true. Combined with CheckSSHttpsUrl, false comes out only when HTTPS cannot connect or
        /// returns 503 and HTTP then returns 200.
        /// </summary>
        public static async Task<bool> CheckSSHttpUrl(string baseUrl)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + baseUrl);
                using var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception Ex)
            {
                return true;
            }
        }

        /// <summary>
        /// Inserts or overwrites the flag stored for this baseUrl in the shared Startup map.
        /// </summary>
        public static void SetSShttpsValue(string baseUrl, bool value)
        {
            if (Startup.SSHttpsEnabled.ContainsKey(baseUrl))
                Startup.SSHttpsEnabled[baseUrl] = value;
            else
                Startup.SSHttpsEnabled.TryAdd(baseUrl, value);

        }
        /// <summary>
        /// Inserts or overwrites the failure count stored for this baseUrl in
        /// Startup.EndpointFailures.
        /// </summary>
        public static void SetThresholdValue(string baseUrl, int value)
        {
            if (Startup.EndpointFailures.ContainsKey(baseUrl))
                Startup.EndpointFailures[baseUrl] = value;
            else
                Startup.EndpointFailures.TryAdd(baseUrl, value);

        }


        public static string RemoveHttp(string baseUrl)
        {
            return (baseUrl.Trim().TrimEnd('/').ToLower()).Replace("https://", "").Replace("http://", "");
        }

        /// <summary>
        /// Strips double and single quotes, then lets MailAddress parse what remains; any exception
        /// gives false, including the NullReferenceException thrown for a null email. MailAddress
        /// also accepts display-name forms such as a name followed by an address in angle brackets,
        /// so this tests whether the text parses rather than whether it is a bare address.
        /// </summary>
        public static async Task<bool> IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email.Replace("\"", "").Replace("\'", ""));
                return await Task.FromResult(true);
            }
            catch
            {
                return await Task.FromResult(false);
            }
        }

        /// <summary>
        /// Re-reads every configuration provider, so the typed getters and the Configurations
        /// section reflect what was just written.
        /// </summary>
        public void ReloadConfigurations()
        {
            IConfigurationRoot configurationRoot = (IConfigurationRoot)_configuration;
            configurationRoot.Reload();
        }
    }
}
