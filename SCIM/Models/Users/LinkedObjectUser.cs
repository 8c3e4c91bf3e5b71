using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// An enterprise User with the directory (domain) it is linked to in Secret Server.
    /// </summary>
    public class LinkedObjectUser : EnterpriseUserExtension
    {
        /// <summary>
        /// Link starts empty, so it is never null after construction.
        /// </summary>
        public LinkedObjectUser()
        {
            Link = new Link();
        }

        [JsonProperty("link")]
        public Link Link { get; set; }
    }
}
