namespace SCIM.Models
{
    /// <summary>
    /// The answer of SyncSCIMUsers when the sync failed (the error is logged).
    /// </summary>
    public class Response
    {
    }
}
