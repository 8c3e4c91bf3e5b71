namespace SCIM.Models
{
    /// <summary>
    /// A Secret Server instance the connector serves, with its SCIM application account;
    /// kept in the encrypted Configurations blob (Id is a Guid string).
    /// </summary>
    public class SSEndpoint
    {
        /// <summary>
        /// The Guid is stored as a string, not parsed.
        /// </summary>
        public string? Id { get; set; }
        public string? BaseURI { get; set; }
        public string? PlatformURL { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? Domain { get; set; }
        public string? Role { get; set; }
        /// <summary>
        /// SecretId, FolderId and SiteId are nullable: null when the stored configuration holds no
        /// value for them.
        /// </summary>
        public int? SecretId { get; set; }
        public int? FolderId { get; set; }
        public int? SiteId { get; set; }
    }
}
