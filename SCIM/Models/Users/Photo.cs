namespace SCIM.Models.Users
{
    /// <summary>
    /// A photo (URL) of a User.
    /// </summary>
    public class Photo : MultiValuedAttribute
    {
    }
}
