namespace SCIM.SignalR
{
    /// <summary>
    /// Pushes messages (log entries as JSON) to the admin clients connected to NotificationHub.
    /// </summary>
    public interface ISignalRService
    {
        /// <summary>
        /// Resolves the hub context once; Send calls it itself.
        /// </summary>
        void ConnectToSignalR();
        Task Send(string message);
    }
}
