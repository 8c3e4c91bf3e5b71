namespace SCIM.Models.Containers
{
    /// <summary>
    /// The parent container (folder) of a Container: its SCIM id (URN), display name and reference.
    /// </summary>
    public class Parent : ResourceReference
    {
    }
}
