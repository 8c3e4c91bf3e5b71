namespace SCIM.Models.Users
{
    /// <summary>
    /// A phone number of a User.
    /// </summary>
    public class PhoneNumber : MultiValuedAttribute
    {
    }
}
