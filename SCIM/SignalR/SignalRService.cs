/*
 * Sends messages to every client connected to NotificationHub. The hub context is resolved from
 * the service provider on first use and then reused. Send calls ConnectToSignalR itself, so
 * callers need not call it first.
 */
using Microsoft.AspNetCore.SignalR;

namespace SCIM.SignalR
{
    public class SignalRService : ISignalRService
    {
        private readonly IServiceProvider _services;
        private IHubContext<NotificationHub> _hubContext;

        public SignalRService(IServiceProvider services)
        {
            _services = services;
        }

        public void ConnectToSignalR()
        {
            _hubContext ??= _services.GetRequiredService<IHubContext<NotificationHub>>();
        }

        public Task Send(string message)
        {
            ConnectToSignalR();
            return _hubContext.Clients.All.SendAsync(NotificationHub.ReceiveMessage, message);
        }
    }
}
