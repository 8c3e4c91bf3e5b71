using Newtonsoft.Json;
using SecretServer.Model;

namespace SCIM.Models.PrivilegedData
{
    /// <summary>
    /// A PrivilegedData (secret) with its Secret Server details: folder, site, template and field items.
    /// </summary>
    public class PrivilegedDataExtension : PrivilegedData
    {
        /// <summary>
        /// Starts with an empty CustomPrivilegeddata, so it is null only if JSON sets it to null.
        /// </summary>
        public PrivilegedDataExtension()
        {
            CustomPrivilegeddata = new CustomPrivilegeddata();
        }

        [JsonProperty("customPrivilegeddata")]
        public CustomPrivilegeddata CustomPrivilegeddata { get; set; }
    }

    /// <summary>
    /// The Secret Server side of a PrivilegedData: folder, site and template ids and the template's field items.
    /// </summary>
    public class CustomPrivilegeddata
    {
        /// <summary>
        /// The folder, site and template ids are kept as strings, as they appear in the JSON, not
        /// as numbers.
        /// </summary>
        [JsonProperty("folderId")]
        public string folderId { get; set; }

        [JsonProperty("siteId")]
        public string siteId { get; set; }

        [JsonProperty("templateId")]
        public string templateId { get; set; }

        /// <summary>
        /// Defaults to an empty list, so an absent "items" leaves no null.
        /// </summary>
        [JsonProperty("items")]
        public List<SecretServerStubResponse.Item> Items { get; set; } = new List<SecretServerStubResponse.Item>();
    }
}
