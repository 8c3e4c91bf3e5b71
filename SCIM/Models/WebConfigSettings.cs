namespace SCIM.Models
{
    /// <summary>
    /// The appsettings.json values ConfigManager checks, as strings.
    /// </summary>
    public class WebConfigSettings
    {
        /// <summary>
        /// Each value is the raw string from appsettings.json, and null when the key is absent.
        /// Parsing and defaults are left to the code that reads it.
        /// </summary>
        public string? BULK_MAX_OPERATIONS { get; set; }
        public string? BULK_MAX_PAYLOAD { get; set; }
        public string? EXPIRY_TOKEN_TIME_MIN { get; set; }
        public string? NON_EXPIRY_TOKEN_TIME_DAYS { get; set; }
        public string? LOG_FREQUENCY { get; set; }
        public string? SCIM_Threshold { get; set; }
        public string? Allow_Endpoint_HTTP { get; set; }
        public string? SCIM_Connector_Disabled { get; set; }
        public string? Is_Emailid_Optional { get; set; }
        public string? Fetch_User_Roles { get; set; }
        public string? Fetch_User_Groups { get; set; }
        public string? Is_Verbose_Logging { get; set; }
    }

    /// <summary>
    /// appsettings.json as read from the file (numbers and booleans come in as strings).
    /// </summary>
    public class ApplicationSettings : WebConfigSettings
    {
    }
}
