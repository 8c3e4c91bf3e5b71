using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace SCIM.SignalR
{
    /// <summary>
    /// Hub the admin UI connects to; messages arrive on the client method ReceiveMessage.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class NotificationHub : Hub
    {
        /// <summary>
        /// The client method every message is sent to; only the Admin role can connect.
        /// </summary>
        public const string ReceiveMessage = "ReceiveMessage";
    }
}
