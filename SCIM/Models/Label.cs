/*
 * A type with no properties, collected by Language in its Labels list.
 */
namespace SCIM.Models
{
    public class Label
    {
    }
}
