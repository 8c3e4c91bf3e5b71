/*
 * Request body for a secret's approval settings, nested under data. Approvers and
 * RequireApprovalType each pair a Dirty flag with a value, the same shape as
 * SecretDetailUpdateGeneral. Approvers holds an integer array, and an unset array serializes as
 * JSON null.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerSecretSecurityApproval
    {
        [JsonProperty("data")]
        public SecretSecurityApprovalDetail Data { get; set; }
    }

    public class SecretSecurityApprovalDetail
    {
        [JsonProperty("approvers")]
        public UpdateFieldValues Approvers { get; set; }

        [JsonProperty("requireApprovalType")]
        public SecretApprovalType RequireApprovalType { get; set; }
    }

    public class UpdateFieldValues
    {
        [JsonProperty("dirty")]
        public bool Dirty { get; set; }

        [JsonProperty("value")]
        public int[] Value { get; set; }
    }

    public class SecretApprovalType
    {
        [JsonProperty("dirty")]
        public bool Dirty { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
