using Newtonsoft.Json;
using SCIM.Models.Users;

namespace SCIM.Models.Groups
{
    /// <summary>
    /// A Group with the directory (domain) it is linked to in Secret Server.
    /// </summary>
    public class LinkedObjectGroup : Group
    {
        public LinkedObjectGroup()
        {
            LinkGroup = new Link();
        }

        /// <summary>
        /// The JSON key "link" matches LinkedObjectUser, though the property is named LinkGroup.
        /// </summary>
        [JsonProperty("link")]
        public Link LinkGroup { get; set; }
    }
}
