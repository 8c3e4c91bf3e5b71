namespace SCIM.Models
{
    /// <summary>
    /// Credentials of a token request against a Secret Server (BaseUrl without scheme).
    /// </summary>
    public class Login
    {
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? Domain { get; set; }
        public string? BaseUrl { get; set; }
        public string? PlatformUrl { get; set; }
        /// <summary>
        /// The scheme is kept apart from BaseUrl, which carries none.
        /// </summary>
        public string? Scheme { get; set; }
        public bool AllowHttp { get; set; }
        public bool IsPlatformLogin { get; set; }
    }
}
