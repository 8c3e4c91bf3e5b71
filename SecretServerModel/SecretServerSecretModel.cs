/*
 * A full secret as read from or sent to Secret Server. Its field values sit in FieldList, which
 * maps to the JSON items array. FolderId is nullable, so a missing or null folder stays null
 * rather than 0. The other ids are plain ints: they read as 0 when absent and throw on a JSON
 * null. The heartbeat and password-change times stay as strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerSecretModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("folderId")]
        public int? FolderId { get; set; }

        [JsonProperty("secretTemplateId")]
        public int SecretTemplateId { get; set; }

        [JsonProperty("secretTemplateName")]
        public string SecretTemplateName { get; set; }

        [JsonProperty("siteId")]
        public int SiteId { get; set; }

        [JsonProperty("secretPolicyId")]
        public int SecretPolicyId { get; set; }

        [JsonProperty("passwordTypeWebScriptId")]
        public int PasswordTypeWebScriptId { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("enableInheritPermissions")]
        public bool EnableInheritPermissions { get; set; }

        [JsonProperty("lastHeartBeatCheck")]
        public string LastHeartBeatCheck { get; set; }

        [JsonProperty("lastPasswordChangeAttempt")]
        public string LastPasswordChangeAttempt { get; set; }

        [JsonProperty("items")]
        public List<SecretServerSecretField> FieldList { get; set; }
    }

    /// <summary>
    /// One field of a secret. FieldId is nullable, so a field may hold only its name and value.
    /// ItemValue is always text, whatever the field holds.
    /// </summary>
    public class SecretServerSecretField
    {
        [JsonProperty("fieldId")]
        public int? FieldId { get; set; }

        [JsonProperty("fieldName")]
        public string FieldName { get; set; }

        [JsonProperty("itemValue")]
        public string ItemValue { get; set; }
    }
}
