namespace SCIM.Models
{
    public class Label
    {
        public string? Key { get; set; }
        public string? Value { get; set; }
    }
}
