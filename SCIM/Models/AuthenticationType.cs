/*
 * Kinds of authentication; the single member, NonExpiryToken, is zero, the enum default.
 */
namespace SCIM.Models
{
    public enum AuthenticationType
    {
        NonExpiryToken
    }
}
