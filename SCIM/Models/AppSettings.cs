/*
 * Settings held in Configurations; NonExpiringAccessTokens may be null, unlike the Configurations
 * lists.
 */
using SCIM.Helpers;

namespace SCIM.Models
{
    public class AppSettings
    {
        public LogFrequency LogFrequency { get; set; }
        public List<Notes>? NonExpiringAccessTokens { get; set; }
    }
}
