namespace SCIM.Models.Containers
{
    /// <summary>
    /// The owner (user) of a Container: its SCIM id (URN), display name and reference.
    /// </summary>
    public class Owner : ResourceReference
    {
    }
}
