using SCIM.Extensions;
using SCIM.Logic;
using SCIM.Models;
using SCIM.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using SCIM.Models.Users;
using DelineaSSO.Signals;
using System.Net.Http;
using System.ComponentModel;
using System;
using SecretServer.Model;
using System.Reflection;
using System.Collections.Specialized;

using SCIM.Extensions;
using OpenIddict.Abstractions;
using System.Net;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.JsonPatch.Internal;
using System.Dynamic;
using SCMLib;
using Microsoft.AspNetCore.JsonPatch.Operations;
using static System.Collections.Specialized.BitVector32;
using SCIM.Signals;
using Group = SCIM.Models.Group;
using SCIM.Models.GroupHierarchy;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Generic;
using SCIM.Querying;
using DelineaSSO.Authentication;
using System.Reflection.Metadata;
using System.Runtime.Caching;
using DelineaSSO.Models;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.EventLog;
using System.Runtime.Caching;
using System.Security.AccessControl;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCIM.Controllers
{
	[Route("v2/SCIMConnectorSync")]
	[AllowAnonymous]
	[Extensions.Log]
	public partial class SCIMConnectorSyncController : BaseController
	{
		public async Task<IActionResult> ConnectorSync(SCIMConnectorSync syncModel)
		{
			var client = new HttpClient();
		
			if (!string.IsNullOrEmpty(syncModel.AuthToken)) client.DefaultRequestHeaders.Add("Authorization", "Bearer " + syncModel.AuthToken);
            var getUsersListResponse = await client.GetAsync(syncModel.ListUsersURL);
			
			if (!getUsersListResponse.IsSuccessStatusCode)
            {
                return Ok(false);
            }
            var getUsersString = await getUsersListResponse.Content.ReadAsStringAsync();
			
            ScimListResponse userlist = JsonConvert.DeserializeObject<ScimListResponse>(getUsersString, new SCIM.Extensions.ScimJsonConverter());

			foreach (JToken user in userlist.Resources)
			{
				if (Users.FirstOrDefault(u => u.UserName == Convert.ToString(user["userName"])) == null)
				{
					User newUser = new User();
                    newUser.UserName = (string)user["userName"].ToString();
					newUser.Emails = new List<Email>();
					foreach (PropertyInfo pi in newUser.GetType().GetProperties())
					{
						if(pi.Name.ToUpperInvariant() == "USERNAME") continue;
						newUser.SetAttributeValue(pi.Name, null);
						foreach (Attribute attr in pi.GetCustomAttributes(true))
						{
							if(user[attr.Locator] == null || string.IsNullOrEmpty(user[attr.Locator].ToString())) continue;
							if(attr.Parent == "emails"){
								string emailID = user[attr.Locator].ToString();
								if (newUser.Emails != null && newUser.Emails.FirstOrDefault(i => i.Type == attr.Name) == null)
								{
									newUser.Emails.Add(new Email{Type = attr.Name, Value = emailID});
								} else if(newUser.Emails != null) newUser.Emails.Where(i => i.Type == attr.Name).ToList().ForEach(i => i.Value = emailID);
							} else newUser.SetAttributeValue(pi.Name, user[attr.Locator].ToString());
						}
					}

					try
					{
						AuthLogic.SkipRoleSync = true;
						await _usersRepository.Add(newUser);
					}
					catch (Exception ex)
					{

					}
				}
			}

			var getGroupsListResponse = await client.GetAsync(syncModel.ListGroupsURL);
			if (!getGroupsListResponse.IsSuccessStatusCode)
            {
                return Ok(false);
            }
            var resp201 = await getGroupsListResponse.Content.ReadAsStringAsync();

			ScimListResponse<SCIM.Models.Group> grouplist = JsonConvert.DeserializeObject<ScimListResponse<SCIM.Models.Group>>(resp201);

			foreach (Group objgroup in grouplist.Resources)
			{
                if (Groups.FirstOrDefault(g => g.DisplayName == (string)objgroup.DisplayName) == null)
                {
                    objgroup.IngressAdd = true;
                    foreach (var user in objgroup.Members)
                    {
						var thisUser = Users.FirstOrDefault(u => u.UserName == user.Display.ToString());
						user.MembershipContainer = objgroup.DisplayName;
                        user.MembershipContainerID = objgroup.Id;
                        user.MembershipUserID = thisUser.Id;
                        if (!user.Display.ToString().Equals(thisUser.UserName)) user.Display = thisUser.UserName;
                        if (thisUser.UserGroups == null) thisUser.UserGroups = new List<Member>();
                        thisUser.UserGroups.Add(user);
                    }

                    try
					{
						AuthLogic.SkipRoleSync = true;
						
						await _groupsRepository.Add(objgroup);
					}
					catch (Exception ex)
					{

					}
				}
			}
			return Ok(true);
        }
	}
}
