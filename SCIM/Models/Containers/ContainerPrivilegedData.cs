namespace SCIM.Models.Containers
{
    /// <summary>
    /// A privileged data (secret) held by a Container: its SCIM id (URN), display name and reference.
    /// </summary>
    public class ContainerPrivilegedData : ResourceReference
    {
    }
}
