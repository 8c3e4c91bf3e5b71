namespace SecretServer.Model
{
    // Secret Server paging lists echo their filter and sort order; nothing here reads them.
    public class SecretServerRequestFilter
    {
    }

    /// <summary>
    /// Has no members, so any sortBy entry deserializes to an empty instance.
    /// </summary>
    public class SortBy
    {
    }
}
