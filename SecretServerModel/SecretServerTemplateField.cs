/*
 * Describes one field of a secret template as read from JSON. Every value-type property is
 * nullable, so an absent or null key stays null. That lets a caller tell "not supplied" apart from
 * false or 0. With Newtonsoft's default settings those nulls are written back out as JSON null
 * when the object is serialized.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerTemplateField
    {
        [JsonProperty("secretTemplateFieldId")]
        public int? SecretTemplateFieldId { get; set; }
        [JsonProperty("isExpirationField")]
        public bool? IsExpirationField { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("mustEncrypt")]
        public bool? MustEncrypt { get; set; }
        [JsonProperty("isUrl")]
        public bool? IsUrl { get; set; }
        [JsonProperty("isPassword")]
        public bool? IsPassword { get; set; }
        [JsonProperty("isNotes")]
        public bool? IsNotes { get; set; }
        [JsonProperty("isFile")]
        public bool? IsFile { get; set; }
        /// <summary>
        /// Only text and a nullable length are held here; nothing checks that the length fits the
        /// character set.
        /// </summary>
        [JsonProperty("generatePasswordCharacterSet")]
        public string GeneratePasswordCharacterSet { get; set; }
        [JsonProperty("generatePasswordLength")]
        public int? GeneratePasswordLength { get; set; }
        /// <summary>
        /// Declared as object, so it can hold a JSON number, string or null. A caller must check
        /// its runtime type before using it as a count.
        /// </summary>
        [JsonProperty("historyLength")]
        public object HistoryLength { get; set; }
        [JsonProperty("isIndexable")]
        public bool? IsIndexable { get; set; }
        [JsonProperty("isRequired")]
        public bool? IsRequired { get; set; }
        /// <summary>
        /// Kept as raw text; no set of allowed values is enforced by this type.
        /// </summary>
        [JsonProperty("editRequires")]
        public string EditRequires { get; set; }

        [JsonProperty("hideOnView")]
        public bool? HideOnView { get; set; }
        [JsonProperty("passwordTypeFieldId")]
        public int? PasswordTypeFieldId { get; set; }
        [JsonProperty("passwordRequirementId")]
        public int? PasswordRequirementId { get; set; }

        /// <summary>
        /// sortOrder and editablePermission are nullable ints. A null sortOrder has no defined
        /// position, so code that orders fields must decide where to place it.
        /// </summary>
        [JsonProperty("sortOrder")]
        public int? sortOrder { get; set; }

        [JsonProperty("editablePermission")]
        public int? editablePermission { get; set; }

        [JsonProperty("fieldSlugName")]
        public string FieldSlugName { get; set; }
    }
}
