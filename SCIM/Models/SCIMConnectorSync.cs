namespace SCIM.Models
{
    /// <summary>
    /// A sync between this connector (SCIM_Token: its application token) and another SCIM server: SyncThirdPartyUsers
    /// reads ThirdParty_Url with ThirdParty_Token; SyncSCIMUsers reads ListUsersURL and ListGroupsURL with AuthToken.
    /// </summary>
    public class SCIMConnectorSync
    {
        public string? SCIM_Token { get; set; }
        /// <summary>
        /// The ThirdParty pair and the list-URL pair belong to different syncs; each sync reads
        /// only its own pair.
        /// </summary>
        public string? ThirdParty_Url { get; set; }
        public string? ThirdParty_Token { get; set; }
        public string? AuthToken { get; set; }
        public string? ListUsersURL { get; set; }
        public string? ListGroupsURL { get; set; }
    }
}
