/*
 * Enterprise extension attributes of a user; the constructor creates an empty Manager so that
 * object exists from the start, while the five string attributes stay null until set;
 * EnterpriseUserExtension nests this object under the extension's schema URN.
 */
using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// Attributes of the enterprise User extension (RFC 7643 4.3).
    /// </summary>
    public class EnterpriseUser
    {
        public EnterpriseUser()
        {
            Manager = new Manager();
        }

        [JsonProperty("employeeNumber")]
        public string EmployeeNumber { get; set; }

        [JsonProperty("costCenter")]
        public string CostCenter { get; set; }

        [JsonProperty("organization")]
        public string Organization { get; set; }

        [JsonProperty("division")]
        public string Division { get; set; }

        [JsonProperty("department")]
        public string Department { get; set; }

        [JsonProperty("manager")]
        public Manager Manager { get; set; }
    }
}
