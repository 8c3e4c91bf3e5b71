using SCIM.Models;

namespace SCIM.Extensions
{
    public static class ResourceExtensions
    {
        /// <summary>
        /// Sets the simple-valued attribute (a string or value-type property) named <paramref name="name"/> from its
        /// text; null clears it. Complex and multi-valued attributes (name, emails, groups, meta, ...) are left as they are.
        /// </summary>
        public static void SetAttributeValue(this Resource resource, string name, string value)
        {
            var property = resource.GetType().GetProperty(name);
            // The name must match a property exactly, including case; unknown names are ignored
            // without error.
            if (property == null || !property.CanWrite || (property.PropertyType != typeof(string) && !property.PropertyType.IsValueType))
                return;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Enums parse ignoring case ("active" matches Active). Other types use
            // Convert.ChangeType, which follows the current culture and throws on bad text. Null
            // on a non-nullable value type sets its default, e.g. 0.
            property.SetValue(resource, value == null ? null : type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type));
        }
    }
}
