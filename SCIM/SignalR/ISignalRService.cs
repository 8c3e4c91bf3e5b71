namespace SCIM.SignalR
{
    /// <summary>
    /// Pushes messages (log entries as JSON) to the admin clients connected to NotificationHub.
    /// </summary>
    public interface ISignalRService
    {
        void ConnectToSignarR();
        Task Send(string message);
    }
}
