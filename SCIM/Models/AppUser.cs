namespace SCIM.Models
{
    /// <summary>
    /// The user a login token is issued to.
    /// </summary>
    public class AppUser
    {
        public string? Id { get; set; }
        public string? UserName { get; set; }
        public string? FirstName { get; set; }
        /// <summary>
        /// Held as free text, not typed as the Roles enum.
        /// </summary>
        public string? Role { get; set; }
    }
}
