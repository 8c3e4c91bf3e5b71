namespace SCIM.Models
{
    /// <summary>
    /// A sync of this connector's users (SCIM_Token: its application token) to a third-party SCIM server
    /// (ThirdParty_Url ending in "/", ThirdParty_Token); ThirdParty_Name as listed by GET v2/SCIMConnectorSync/applications.
    /// </summary>
    public class SyncModel
    {
        public string? SCIM_Token { get; set; }
        public string? ThirdParty_Url { get; set; }
        public string? ThirdParty_Token { get; set; }
        public string? ThirdParty_Name { get; set; }
        /// <summary>
        /// False when the request leaves it out.
        /// </summary>
        public bool IsUsernameAsEmailId { get; set; }
    }
}
