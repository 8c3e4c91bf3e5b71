using System;

namespace SCIM.Helpers
{
    /// <summary>
    /// Answer of HTTPClientHelper.CheckServerDetails: whether the login url is a platform in front of the
    /// vault (then Token is the platform token for VaultURL) or the vault itself; Error when it cannot be used.
    /// </summary>
    public class ServerDetails
    {
        public string Error { get; set; }
        public bool IsPlatformLogin { get; set; }
        public string ServerURL { get; set; }
        public string VaultURL { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// Left at DateTime.MinValue unless a token was issued and its expiry set.
        /// </summary>
        public DateTime TokenExpiration { get; set; }
    }
}
