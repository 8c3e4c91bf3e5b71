namespace SCIM.Models
{
    /// <summary>
    /// JSON kept in the subscriber secret's Notes field.
    /// </summary>
    public class Notes
    {
        public string? Token { get; set; }
        public string? AuthenticationType { get; set; }
        /// <summary>
        /// The subscriber's permission mappings; null when the notes hold none.
        /// </summary>
        public List<Settings>? Advanced { get; set; }
    }
}
