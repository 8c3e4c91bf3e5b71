namespace SCIM.Models
{
    /// <summary>
    /// A subscriber's permission mapping: the third-party right ThirdPartyValue on item Name
    /// is granted in Secret Server as SSValue.
    /// </summary>
    public class Settings
    {
        public string? Name { get; set; }
        public string? ThirdPartyValue { get; set; }
        /// <summary>
        /// The value the third-party right is translated to.
        /// </summary>
        public string? SSValue { get; set; }
    }
}
