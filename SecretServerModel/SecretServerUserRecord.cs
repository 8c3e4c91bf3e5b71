/*
 * Describes one user as read from JSON. Many values that look like flags, counts or dates are
 * declared as strings here, including enabled, loginFailures, isLockedOut and created. Other
 * values are real bools or ints, so the same kind of value needs different handling depending on
 * the property. LastSessionActivity is the only typed date, and it is nullable.
 */
using Newtonsoft.Json;
using System;

namespace SecretServer.Model
{
    public class SecretServerUserRecord
    {
        /// <summary>
        /// Ids here (ID, DomainId, PersonalGroupId) are strings, so numeric JSON ids arrive
        /// converted to text.
        /// </summary>
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// LastLogin, Created, VerifyEmailSentDate and PasswordLastChanged are raw strings, so date
        /// comparisons need parsing first.
        /// </summary>
        [JsonProperty("lastLogin")]
        public string LastLogin { get; set; }

        [JsonProperty("created")]
        public string Created { get; set; }

        /// <summary>
        /// A string, not a bool: a JSON true arrives as text, so a caller must parse it before
        /// testing it. The same applies to IsLockedOut.
        /// </summary>
        [JsonProperty("enabled")]
        public string Enabled { get; set; }

        /// <summary>
        /// A count held as text; it must be parsed before any arithmetic or threshold check.
        /// </summary>
        [JsonProperty("loginFailures")]
        public string LoginFailures { get; set; }

        [JsonProperty("emailAddress")]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Non-nullable ints and bools in this class throw on a JSON null, unlike the string
        /// properties, which accept it.
        /// </summary>
        [JsonProperty("userLcid")]
        public int UserLcid { get; set; }

        [JsonProperty("domainId")]
        public string DomainId { get; set; }

        /// <summary>
        /// Nullable, so a user with no recorded session activity deserializes to null rather than
        /// failing.
        /// </summary>
        [JsonProperty("lastSessionActivity")]
        public DateTime? LastSessionActivity { get; set; }

        [JsonProperty("isLockedOut")]
        public string IsLockedOut { get; set; }

        [JsonProperty("radiusUserName")]
        public string RadiusUserName { get; set; }

        /// <summary>
        /// The two-factor flags are separate bools. This type does not check which combinations are
        /// valid.
        /// </summary>
        [JsonProperty("twoFactor")]
        public bool TwoFactor { get; set; }

        [JsonProperty("radiusTwoFactor")]
        public bool RadiusTwoFactor { get; set; }

        [JsonProperty("isEmailVerified")]
        public bool IsEmailVerified { get; set; }

        [JsonProperty("mustVerifyEmail")]
        public bool MustVerifyEmail { get; set; }

        [JsonProperty("verifyEmailSentDate")]
        public string VerifyEmailSentDate { get; set; }

        [JsonProperty("passwordLastChanged")]
        public string PasswordLastChanged { get; set; }

        [JsonProperty("dateOptionId")]
        public int DateOptionId { get; set; }

        [JsonProperty("timeOptionId")]
        public int TimeOptionId { get; set; }

        [JsonProperty("isEmailCopiedFromAD")]
        public bool IsEmailCopiedFromAD { get; set; }

        [JsonProperty("organizationUnitId")]
        public int organizationUnitId { get; set; }

        [JsonProperty("adGuid")]
        public string AdGuid { get; set; }

        [JsonProperty("adAccountExpires")]
        public string adAccountExpires { get; set; }

        [JsonProperty("resetSessionStarted")]
        public string resetSessionStarted { get; set; }

        [JsonProperty("isApplicationAccount")]
        public bool IsApplicationAccount { get; set; }

        [JsonProperty("oathTwoFactor")]
        public bool OathTwoFactor { get; set; }

        [JsonProperty("oathVerified")]
        public bool OathVerified { get; set; }

        [JsonProperty("duoTwoFactor")]
        public bool DuoTwoFactor { get; set; }

        [JsonProperty("personalGroupId")]
        public string PersonalGroupId { get; set; }

        [JsonProperty("platformServiceUser")]
        public bool PlatformServiceUser { get; set; }

        [JsonProperty("platformIntegrationType")]
        public string PlatformIntegrationType { get; set; }
    }

}
