/*
 * A named language; Labels starts as an empty list, Name may be null.
 */
namespace SCIM.Models
{
    public class Language
    {
        public string? Name { get; set; }
        public List<Label> Labels { get; set; } = new List<Label>();
    }
}
