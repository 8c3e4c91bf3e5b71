namespace SCIM.Models
{
    /// <summary>
    /// The JSON held encrypted in appsettings.json "Configurations".
    /// </summary>
    public class Configurations
    {
        /// <summary>
        /// Every section starts out empty, so a blob with a section missing still gives empty lists
        /// and settings rather than null.
        /// </summary>
        public List<SSEndpoint> SSEndpoints { get; set; } = new List<SSEndpoint>();
        public AppSettings Settings { get; set; } = new AppSettings();
        public List<Language> Languages { get; set; } = new List<Language>();
        public List<AppUser> AppUsers { get; set; } = new List<AppUser>();
    }
}
