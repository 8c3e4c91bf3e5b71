namespace SCIM.Models.Role
{
    /// <summary>
    /// A group a role is given to (its SCIM group id); for a personal group, the SCIM id of its user.
    /// </summary>
    public class RoleGroup
    {
        /// <summary>
        /// Plain class without JSON attributes; properties serialize under their C# names.
        /// </summary>
        public string GroupId { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool Enabled { get; set; }

        public bool Personal { get; set; }

        public string UserId { get; set; }
    }
}
