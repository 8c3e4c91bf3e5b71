namespace SCIM.Models.Users
{
    /// <summary>
    /// An instant messaging address of a User.
    /// </summary>
    public class InstantMessagingAddress : MultiValuedAttribute
    {
    }
}
