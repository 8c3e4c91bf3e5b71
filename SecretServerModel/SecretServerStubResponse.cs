/*
 * Mirrors a secret record read from JSON, with a nested Item type for each entry in its items
 * list. Property names match the JSON keys exactly, and several members are declared as Object so
 * that any JSON shape can bind to them. Those Object members need a runtime type check before use.
 * The ints, bools and DateTimes are non-nullable, so a JSON null for any of them makes
 * deserialization fail. A missing key only leaves the property at its default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerStubResponse
    {
        [JsonProperty("id")]
        public int id { get; set; }
        /// <summary>
        /// Declared as Object rather than string, so callers must check what was actually
        /// deserialized before treating it as text.
        /// </summary>
        [JsonProperty("name")]
        public Object name { get; set; }
        [JsonProperty("secretTemplateId")]
        public int secretTemplateId { get; set; }
        [JsonProperty("folderId")]
        public int folderId { get; set; }
        [JsonProperty("active")]
        public bool active { get; set; }
        /// <summary>
        /// Null when the items key is absent; an empty JSON array gives an empty list. Each element
        /// carries one field's value and its metadata.
        /// </summary>
        [JsonProperty("items")]
        public List<Item> items { get; set; }
        [JsonProperty("launcherConnectAsSecretId")]
        public int launcherConnectAsSecretId { get; set; }
        [JsonProperty("checkOutMinutesRemaining")]
        public int checkOutMinutesRemaining { get; set; }
        [JsonProperty("checkedOut")]
        public bool checkedOut { get; set; }
        [JsonProperty("checkOutUserDisplayName")]
        public string checkOutUserDisplayName { get; set; }
        [JsonProperty("checkOutUserId")]
        public int checkOutUserId { get; set; }
        [JsonProperty("isRestricted")]
        public bool isRestricted { get; set; }
        [JsonProperty("isOutOfSync")]
        public bool isOutOfSync { get; set; }
        [JsonProperty("outOfSyncReason")]
        public string outOfSyncReason { get; set; }
        [JsonProperty("autoChangeEnabled")]
        public bool autoChangeEnabled { get; set; }
        /// <summary>
        /// Object-typed, like accessRequestWorkflowMapId and jumpboxRouteId below. A JSON object or
        /// array lands here as a Newtonsoft JToken, and a JSON null as null.
        /// </summary>
        [JsonProperty("autoChangeNextPassword")]
        public Object autoChangeNextPassword { get; set; }
        [JsonProperty("requiresApprovalForAccess")]
        public bool requiresApprovalForAccess { get; set; }
        [JsonProperty("requiresComment")]
        public bool requiresComment { get; set; }
        [JsonProperty("checkOutEnabled")]
        public bool checkOutEnabled { get; set; }
        [JsonProperty("checkOutIntervalMinutes")]
        public int checkOutIntervalMinutes { get; set; }
        [JsonProperty("checkOutChangePasswordEnabled")]
        public bool checkOutChangePasswordEnabled { get; set; }
        [JsonProperty("accessRequestWorkflowMapId")]
        public Object accessRequestWorkflowMapId { get; set; }
        [JsonProperty("proxyEnabled")]
        public bool proxyEnabled { get; set; }
        [JsonProperty("sessionRecordingEnabled")]
        public bool sessionRecordingEnabled { get; set; }
        [JsonProperty("restrictSshCommands")]
        public bool restrictSshCommands { get; set; }
        [JsonProperty("jumpboxRouteId")]
        public Object jumpboxRouteId { get; set; }
        [JsonProperty("allowOwnersUnrestrictedSshCommands")]
        public bool allowOwnersUnrestrictedSshCommands { get; set; }
        [JsonProperty("isDoubleLock")]
        public bool isDoubleLock { get; set; }
        [JsonProperty("doubleLockId")]
        public int doubleLockId { get; set; }
        [JsonProperty("enableInheritPermissions")]
        public bool enableInheritPermissions { get; set; }
        [JsonProperty("passwordTypeWebScriptId")]
        public int passwordTypeWebScriptId { get; set; }
        [JsonProperty("siteId")]
        public int siteId { get; set; }
        [JsonProperty("enableInheritSecretPolicy")]
        public bool enableInheritSecretPolicy { get; set; }
        [JsonProperty("secretPolicyId")]
        public int secretPolicyId { get; set; }
        [JsonProperty("lastHeartBeatStatus")]
        public string lastHeartBeatStatus { get; set; }
        /// <summary>
        /// Non-nullable DateTime: a JSON null here, or in lastPasswordChangeAttempt, throws during
        /// deserialization. An absent key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("lastHeartBeatCheck")]
        public DateTime lastHeartBeatCheck { get; set; }
        [JsonProperty("failedPasswordChangeAttempts")]
        public int failedPasswordChangeAttempts { get; set; }
        [JsonProperty("lastPasswordChangeAttempt")]
        public DateTime lastPasswordChangeAttempt { get; set; }
        [JsonProperty("secretTemplateName")]
        public string secretTemplateName { get; set; }
        /// <summary>
        /// Element type is Object, so each code keeps whatever JSON shape the server sent.
        /// </summary>
        [JsonProperty("responseCodes")]
        public List<Object> responseCodes { get; set; }
        [JsonProperty("webLauncherRequiresIncognitoMode")]
        public bool webLauncherRequiresIncognitoMode { get; set; }

        /// <summary>
        /// One field of the secret. The flags below tell which kind of value itemValue holds.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// fileAttachmentId, filename and itemValue are all Object, so a caller reading the
            /// value as text must convert it first.
            /// </summary>
            [JsonProperty("fileAttachmentId")]
            public Object fileAttachmentId { get; set; }
            [JsonProperty("filename")]
            public Object filename { get; set; }
            [JsonProperty("itemValue")]
            public Object itemValue { get; set; }
            [JsonProperty("fieldId")]
            public int fieldId { get; set; }
            /// <summary>
            /// Name reads and writes this same property. Because Name is marked JsonIgnore, the
            /// value is serialized only once, under fieldName, and a JSON key called Name is not
            /// bound.
            /// </summary>
            [JsonProperty("fieldName")]
            public string fieldName { get; set; }
            /// <summary>
            /// The field name (same as fieldName).
            /// </summary>
            [JsonIgnore]
            public string Name { get { return fieldName; } set { fieldName = value; } }
            [JsonProperty("slug")]
            public string slug { get; set; }
            [JsonProperty("fieldDescription")]
            public string fieldDescription { get; set; }
            /// <summary>
            /// isFile, isNotes, isPassword and isList are independent bools. Nothing in this type
            /// keeps more than one of them from being true.
            /// </summary>
            [JsonProperty("isFile")]
            public bool isFile { get; set; }
            [JsonProperty("isNotes")]
            public bool isNotes { get; set; }
            [JsonProperty("isPassword")]
            public bool isPassword { get; set; }
            [JsonProperty("isList")]
            public bool isList { get; set; }
            /// <summary>
            /// Read together with isList; kept as raw text with no fixed set of values enforced
            /// here.
            /// </summary>
            [JsonProperty("listType")]
            public string listType { get; set; }
        }
    }
}
