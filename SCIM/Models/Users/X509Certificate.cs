namespace SCIM.Models.Users
{
    /// <summary>
    /// An X.509 certificate (base64) of a User.
    /// </summary>
    public class X509Certificate : MultiValuedAttribute
    {
    }
}
