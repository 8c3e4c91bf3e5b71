namespace SCIM.Models
{
    /// <summary>
    /// A SCIM client (identity provider) stored as a Web Password secret in the SCIM folder;
    /// Id is the secret id, ServerUrl names the Secret Server endpoint it belongs to.
    /// </summary>
    public class Subscriber
    {
        /// <summary>
        /// Non-nullable secret id; 0 when it was never set.
        /// </summary>
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? BaseURI { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? Role { get; set; }
        public string? ServerUrl { get; set; }
        /// <summary>
        /// The secret's Notes field after parsing as JSON.
        /// </summary>
        public Notes? Notes { get; set; }
    }
}
