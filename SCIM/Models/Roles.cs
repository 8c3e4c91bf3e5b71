/*
 * Account roles: Admin is zero, the enum default, and Application is one.
 */
namespace SCIM.Models
{
    public enum Roles
    {
        Admin,
        Application
    }
}
