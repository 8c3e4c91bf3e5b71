/*
 * Adds the enterprise extension to a User: the constructor supplies an empty EnterpriseUser, and
 * Schemas is overridden to list the core User schema followed by the enterprise schema.
 */
using Newtonsoft.Json;
using SCIM.Helpers;

namespace SCIM.Models.Users
{
    /// <summary>
    /// A User with the enterprise extension (RFC 7643 4.3) under its schema URN.
    /// </summary>
    public class EnterpriseUserExtension : User
    {
        public EnterpriseUserExtension()
        {
            EnterpriseUser = new EnterpriseUser();
        }

        [JsonProperty("schemas")]
        public override string[] Schemas
        {
            get
            {
                return new string[]
                {
                    "urn:ietf:params:scim:schemas:core:2.0:User",
                    ScimConstants.SCHEMAS.EnterpriseUser
                };
            }
        }

        /// <summary>
        /// Keyed by the extension's schema URN, as SCIM names extension attributes.
        /// </summary>
        [JsonProperty(ScimConstants.SCHEMAS.EnterpriseUser)]
        public EnterpriseUser EnterpriseUser { get; set; }
    }
}
