/*
 * Copies users and groups from an external SCIM list endpoint into this service's own SCIM store
 * over HTTP. One POST action reads the source user list and requests up to 100 existing users from
 * SCIMBaseUrl. It creates each source user whose userName is not yet present, filling properties
 * by reflection from their JSON property names. It then does the same for groups, matched by
 * display name, pointing each member at the local user with the same userName and dropping members
 * with no match. The answer is true when every create call succeeded, false otherwise, and an
 * empty Response if an exception escapes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Models.Users;
using SCIM.Querying;
using Group = SCIM.Models.Group;
using ZLogger;

namespace SCIM.Controllers
{
    [Route("v2/SCIMConnectorSync")]
    [AllowAnonymous]
    [Log]
    public partial class SCIMConnectorSyncController : BaseController
    {
        private readonly HTTPClientHelper _httpClientHelper;
        private readonly ILogger<SCIMConnectorSyncController> _logger;
        public SCIMConnectorSyncController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager, ILogger<SCIMConnectorSyncController> logger) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
            _logger = logger;
        }

        [HttpPost]
        [Route("SyncSCIMUsers")]
        public async Task<IActionResult> SyncSCIMUsers([FromBody] SCIMConnectorSync syncModel)
        {
            var result = new Response();
            try
            {
			var client = new HttpClient();
		
			// The header goes on the shared client, so the group list request below also carries
			// the token.
			if (!string.IsNullOrEmpty(syncModel.AuthToken)) client.DefaultRequestHeaders.Add("Authorization", "Bearer " + syncModel.AuthToken);
            var getUsersListResponse = await client.GetAsync(syncModel.ListUsersURL);
			
			if (!getUsersListResponse.IsSuccessStatusCode)
            {
                // Returns false before any user is created when the source user list cannot be
                // read.
                return Ok(false);
            }
            var getUsersString = await getUsersListResponse.Content.ReadAsStringAsync();
			
            ScimListResponse userlist = JsonConvert.DeserializeObject<ScimListResponse>(getUsersString);
            // The result is tested for IActionResult, which is returned as is, and otherwise cast
            // to ScimListResponse.
            dynamic scimUsers = await GetListResponse(new Uri(SCIMBaseUrl + "v2/Users?startIndex=1&count=100"), syncModel.SCIM_Token);
            if (scimUsers is IActionResult)
                return scimUsers;
            // This list grows as users are created, so the group member lookups further down also
            // find newly added users.
            List<User> Users = JArray.FromObject(((ScimListResponse)scimUsers).Resources).ToObject<List<User>>();
            bool synced = true;

			foreach (JToken user in userlist.Resources)
			{
				// The match is by exact userName string, so a name that differs only in case
				// yields a new user.
				if (Users.FirstOrDefault(u => u.UserName == Convert.ToString(user["userName"])) == null)
				{
					User newUser = new User();
                    newUser.UserName = user["userName"].ToString();
					newUser.Emails = new List<Email>();
					// Every property except UserName is first cleared, then set from the source
					// field named by its JsonProperty attribute; null or empty source values leave
					// it cleared.
					foreach (PropertyInfo pi in newUser.GetType().GetProperties())
					{
						if(pi.Name.ToUpperInvariant() == "USERNAME") continue;
						newUser.SetAttributeValue(pi.Name, null);
						foreach (JsonPropertyAttribute attr in pi.GetCustomAttributes(typeof(JsonPropertyAttribute), true))
						{
							if(user[attr.PropertyName] == null || string.IsNullOrEmpty(user[attr.PropertyName].ToString())) continue;
							// Only the first source email's value is kept, as a single work email;
							// for example, a user with a home and a work address gets one work
							// email holding the home value if it came first.
							if(attr.PropertyName == "emails"){
								string emailID = Convert.ToString(user[attr.PropertyName].FirstOrDefault()?["value"]);
								if (newUser.Emails != null && newUser.Emails.FirstOrDefault(i => i.Type == "work") == null)
								{
									((List<Email>)newUser.Emails).Add(new Email{Type = "work", Value = emailID});
								} else if(newUser.Emails != null) newUser.Emails.Where(i => i.Type == "work").ToList().ForEach(i => i.Value = emailID);
							} else newUser.SetAttributeValue(pi.Name, user[attr.PropertyName].ToString());
						}
					}

					try
					{
						// Empty children are stripped so cleared properties are not sent in the
						// create request.
						var addUser = await _httpClientHelper.PostJSONURI(HTTPClientHelper.ConstructRequestUri(SCIMBaseUrl, "v2/Users"), syncModel.SCIM_Token, JsonConvert.SerializeObject(JsonHelper.RemoveEmptyChildren(JToken.FromObject(newUser))));
						// On failure the loop goes on with the next user, and the whole result
						// becomes false.
						if (addUser.IsSuccessStatusCode) Users.Add(JsonConvert.DeserializeObject<User>(await addUser.Content.ReadAsStringAsync()));
						else synced = false;
					}
					catch (Exception ex)
					{
						_logger.ZLogError(ex, $"The user {newUser.UserName} could not be synced");
						synced = false;
					}
				}
			}

			var getGroupsListResponse = await client.GetAsync(syncModel.ListGroupsURL);
			if (!getGroupsListResponse.IsSuccessStatusCode)
            {
                return Ok(false);
            }
            var getGroupsString = await getGroupsListResponse.Content.ReadAsStringAsync();

			ScimListResponse grouplist = JsonConvert.DeserializeObject<ScimListResponse>(getGroupsString);
            dynamic scimGroups = await GetListResponse(new Uri(SCIMBaseUrl + "v2/Groups?startIndex=1&count=100"), syncModel.SCIM_Token);
            if (scimGroups is IActionResult)
                return scimGroups;
            List<Group> Groups = JArray.FromObject(((ScimListResponse)scimGroups).Resources).ToObject<List<Group>>();

			foreach (Group objgroup in JArray.FromObject(grouplist.Resources).ToObject<List<Group>>())
			{
                // Groups that already exist by DisplayName are skipped entirely, so their members
                // are not updated.
                if (Groups.FirstOrDefault(g => g.DisplayName == objgroup.DisplayName) == null)
                {
                    // Iterates a copy so members can be removed from objgroup.Members inside the
                    // loop.
                    foreach (var user in objgroup.Members.ToList())
                    {
						var thisUser = Users.FirstOrDefault(u => u.UserName == user.Display.ToString());
						if (thisUser == null) { objgroup.Members.Remove(user); continue; }
                        // The member's value becomes the local user's id, since the source id
                        // belongs to the other store.
                        user.Value = thisUser.Id;
                        if (!user.Display.ToString().Equals(thisUser.UserName)) user.Display = thisUser.UserName;
                    }

                    try
					{
						var addGroup = await _httpClientHelper.PostJSONURI(HTTPClientHelper.ConstructRequestUri(SCIMBaseUrl, "v2/Groups"), syncModel.SCIM_Token, JsonConvert.SerializeObject(JsonHelper.RemoveEmptyChildren(JToken.FromObject(objgroup))));
						if (!addGroup.IsSuccessStatusCode) synced = false;
					}
					catch (Exception ex)
					{
						// Unlike a user failure, a group failure is not logged.
						synced = false;
					}
				}
			}
			return Ok(synced);
            }
            catch (Exception ex)
            {
                _logger.ZLogError(ex, $"There was a problem trying to sync SCIM users from one connector to another");
            }
            // Reached only after an exception, and it returns a Response object rather than a
            // boolean.
            return Ok(result);
        }

    }
}
