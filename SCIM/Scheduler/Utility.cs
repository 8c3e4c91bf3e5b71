using System.Net;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SCIM.Helpers;

namespace SCIM.Scheduler
{
    /// <summary>
    /// Checks for a newer release of this service at the address of the setting UPDATE_CHECK_URL
    /// (it answers {"version": "x.y.z"}) and records a notification when there is one.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// One client shared by every check instead of a new one per call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public void CheckUpdates()
        {
            var url = ConfigManager.Instance.UPDATE_CHECK_URL;
            // An empty setting turns the check off.
            if (string.IsNullOrEmpty(url))
                return;

            try
            {
                var current = Assembly.GetExecutingAssembly().GetName().Version;
                var json = Client.GetStringAsync(url).GetAwaiter().GetResult();
                var latest = Version.Parse((string)JObject.Parse(json)["version"]);

                if (latest > current)
                {
                    NotificationManager.Add(new Notification
                    {
                        DateTime = DateTime.Now,
                        Message = $"SCIM Connector {latest} is available (this service runs {current})."
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable address, bad JSON, or a missing or
                // malformed version, is logged and never thrown.
                LogManager.Add($"Update check at {url} failed: {ex.Message}", HttpStatusCode.ServiceUnavailable).GetAwaiter().GetResult();
            }
        }
    }
}
