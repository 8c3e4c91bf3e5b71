namespace SCIM.Models.Users
{
    /// <summary>
    /// An e-mail address of a User.
    /// </summary>
    public class Email : MultiValuedAttribute
    {
    }
}
