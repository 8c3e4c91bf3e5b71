/*
 * Carries a SCIM User both ways through Newtonsoft.Json: each property maps to its SCIM name,
 * nested parts use the Users model classes, and multi-valued attributes are lists of those
 * classes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// SCIM core User (RFC 7643 4.1), a Secret Server user.
    /// </summary>
    public class User : Resource
    {
        public User()
        {
            // Every new User starts with Meta built for the User resource type, including one that
            // Newtonsoft.Json creates while reading a request.
            Meta = new ResourceMetadata("User");
        }

        [JsonProperty("schemas")]
        public virtual string[] Schemas
        {
            get
            {
                // Builds a new array on every read, so changing the returned array never alters
                // what later reads give.
                return new string[]
                {
                    "urn:ietf:params:scim:schemas:core:2.0:User"
                };
            }
        }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("name")]
        public Name Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("nickName")]
        public string NickName { get; set; }

        [JsonProperty("profileUrl")]
        public Uri ProfileUrl { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("userType")]
        public string UserType { get; set; }

        [JsonProperty("preferredLanguage")]
        public string PreferredLanguage { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }

        [JsonProperty("timezone")]
        public string Timezone { get; set; }

        /// <summary>
        /// A bool, so a request without active reads as false.
        /// </summary>
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("emails")]
        public IEnumerable<Email> Emails { get; set; }

        [JsonProperty("phoneNumbers")]
        public IEnumerable<PhoneNumber> PhoneNumbers { get; set; }

        [JsonProperty("ims")]
        public IEnumerable<InstantMessagingAddress> Ims { get; set; }

        [JsonProperty("photos")]
        public IEnumerable<Photo> Photos { get; set; }

        [JsonProperty("addresses")]
        public IEnumerable<MailingAddress> Addresses { get; set; }

        /// <summary>
        /// An ICollection, unlike the other lists, so groups can be added or removed in place.
        /// </summary>
        [JsonProperty("groups")]
        public ICollection<UserGroup> Groups { get; set; }

        [JsonProperty("roles")]
        public IEnumerable<Role> Roles { get; set; }

        [JsonProperty("x509Certificates")]
        public IEnumerable<X509Certificate> X509Certificates { get; set; }
    }
}
