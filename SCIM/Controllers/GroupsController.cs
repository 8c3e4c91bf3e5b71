/*
 * Serves SCIM 2.0 group endpoints under v2/groups by turning each request into calls on the SS
 * REST API through HTTPClientHelper, passing SSBaseUrl() and PlatformBaseUrl() with each target
 * URI. Reads and writes of a single group map SS group records to SCIM Group objects whose ids and
 * member values carry URN prefixes. Listing runs two SS custom reports, creating them from SQL
 * files when they are absent. It loads their rows into a DataSet, copies them into SQLite, and
 * applies the translated SCIM filter, sort and paging there. Most helpers return null or data on
 * success, or an error IActionResult that callers pass straight back.
 */
using SCIM.Models;
using SCIM.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Data;
using System.Reflection;
using System.Text;
using SCIM.ErrorHandling;
using SCIMConnector.Models.Patch;
using SecretServer.Model;
using SCIM.Extensions;
using Newtonsoft.Json.Linq;
using SCIM.Helpers;
using System.Data.SQLite;
using System.Linq.Dynamic.Core;

namespace SCIM.Controllers
{
    /// <summary>
    /// Every action needs the Application role and runs behind SSTokenFilter, Log and
    /// UniqueResourceFilter. Actions without their own route template answer on v2/groups itself.
    /// </summary>
    [Route("v2/groups")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log()]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    public class GroupsController : BaseController
    {
        /// <summary>
        /// Used for every SS call in this controller. Each call also takes the awaited SSBaseUrl()
        /// and PlatformBaseUrl() values alongside the full URI.
        /// </summary>
        private readonly HTTPClientHelper _httpClientHelper;

        /// <summary>
        /// The same helper instance is handed to BaseController and stored here, so base helpers
        /// and this controller reach SS through one object.
        /// </summary>
        public GroupsController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
        }

        #region Get

        /// <summary>
        /// Returns one group. It reads the SS group record and lets CreateSCIMGroup build the SCIM
        /// shape and fetch the members, then adds the linked-object data. A failed lookup becomes
        /// an SS error result. An error from CreateSCIMGroup, such as a failed member read, is
        /// returned as it came.
        /// </summary>
        [Route("{groupId}")]
        [HttpGet]
        public async Task<IActionResult> Get(string groupId)
        {
            // The route value is appended to SS_GroupsByIDUrl exactly as it reaches this action.
            var response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_GroupsByIDUrl + groupId), await SSBaseUrl(), await PlatformBaseUrl());
            if (response.IsSuccessStatusCode)
            {
                var secretServerGroup = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await response.Content.ReadAsStringAsync());
                IActionResult scimGroupResult = await CreateSCIMGroup(secretServerGroup);
                if (scimGroupResult is OkObjectResult)
                {
                    // CreateSCIMGroup puts a JToken inside the OkObjectResult. Its JSON text is
                    // parsed back into LinkedObjectGroup so LinkGroup can be filled after the
                    // members have been fetched.
                    var group = JsonConvert.DeserializeObject<Models.Groups.LinkedObjectGroup>((scimGroupResult as OkObjectResult).Value.ToString());
                    // source comes from the SS DomainName and nativeIdentifier from AdGuid. The
                    // group is then passed through RemoveEmptyChildren, like the other
                    // single-group responses.
                    group.LinkGroup.source = secretServerGroup.DomainName;
                    group.LinkGroup.nativeIdentifier = secretServerGroup.AdGuid;
                    return new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(group)));
                }
                else
                {
                    // Any non-OK result from CreateSCIMGroup is already a finished error response.
                    return scimGroupResult;
                }
            }
            return await SSErrorResponse(response);

        }

        /// <summary>
        /// List endpoint: the options are bound from the query string and handled by the same Query
        /// path as the POST search.
        /// </summary>
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
        {
            return await Query(options);
        }

        /// <summary>
        /// SCIM search over POST to v2/groups/search. The options come from the request and are
        /// handled exactly as for a GET list.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("search")]
        public async Task<IActionResult> Search(ScimQueryOptions options)
        {
            return await Query(options);
        }
        #endregion

        #region Post (Create Group)
        /// <summary>
        /// Creates a group in two phases. First, CreateUpdateGroupInSS checks displayName and every
        /// member, then posts the group. After that, each distinct member is added through its own
        /// SS call. The response is built from what SS returned, not from the request body, and is
        /// sent with status 201.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] Group group)
        {
            // A body that failed to bind arrives as null and is rejected before any SS call.
            if (group == null)
            {
                return await InvalidSchema();
            }
            //Create group in SS
            IActionResult createGroupResult = await CreateUpdateGroupInSS(string.Empty, group, "Post");
            // On success CreateUpdateGroupInSS wraps the raw HttpResponseMessage in Ok, so the
            // created record is read from that message's content.
            if (createGroupResult is OkObjectResult)
            {
                var response = (HttpResponseMessage)(createGroupResult as OkObjectResult).Value;
                var secretServerGroup = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await response.Content.ReadAsStringAsync());
                Group objGroup = new Group();
                // For SS ID 42 the id becomes urn:ietf:params:scim:schemas:core:2.0:Group:42, and
                // the location below is SCIMBaseUrl + v2/groups/ + that URN.
                objGroup.Id = "urn:ietf:params:scim:schemas:core:2.0:Group:" + secretServerGroup.ID;
                objGroup.DisplayName = secretServerGroup.Name;

                //Setting metadata
                objGroup.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerGroup.Created)), DateTimeKind.Utc);
                // Created and LastModified both come from the SS Created value with RemoveSeconds
                // applied. SpecifyKind only labels the result UTC and does not shift the clock
                // time.
                objGroup.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerGroup.Created)), DateTimeKind.Utc);
                objGroup.Meta.Location = new Uri(SCIMBaseUrl + "v2/groups/" + objGroup.Id);
                // Version is the constant 1, the same value CreateSCIMGroup and the list rows use.
                objGroup.Meta.Version = "1";


                // Without members the group is returned with no member list, and no membership
                // calls are made.
                if (group.Members != null)
                {
                    objGroup.Members = new List<Models.Member>();
                    // GroupBy on Value keeps the first entry for each value in first-seen order,
                    // so members A, B, A produce two add calls, for A and then B. String
                    // comparison is exact, so values that differ only in case are both kept.
                    foreach (var member in group.Members.GroupBy(a => a.Value)
                                        .Select(g => g.First()).ToList())
                    {
                        var bodyGroupUser = new Dictionary<string, string>();
                        var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                        // UniqueResource.GetInstance turns the member value into a resource. A
                        // value that doesn't resolve, or resolves to a type other than users,
                        // stops the request here. By this point the group already exists in SS,
                        // and members added on earlier passes stay added.
                        if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                        {
                            return await ResourceNotFound(member.Value, "The resource type does not match.");
                        }
                        // SS receives the resolved resource Id, not the URN the client sent.
                        bodyGroupUser.Add("userId", uniqueResourceUser.Id);

                        //Add Member
                        var addMemberResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateUserInGroupsUrl, secretServerGroup.ID)), body: bodyGroupUser, await SSBaseUrl(), await PlatformBaseUrl());
                        // SS_CreateUserInGroupsUrl is formatted with the new group ID. A failed
                        // add ends the request with that SS error, leaving the group and earlier
                        // members in place.
                        if (!addMemberResponse.IsSuccessStatusCode)
                        {
                            return await SSErrorResponse(addMemberResponse);
                        }
                        // The member echoed back uses the SS user id and name from the add
                        // response. It gets the enterprise User URN and a v2/users/ ref built from
                        // that id.
                        var secretServerGroupUser = JsonConvert.DeserializeObject<SecretServerUserGroupRecord>(await addMemberResponse.Content.ReadAsStringAsync());
                        objGroup.Members.Add(new Member()
                        {
                            Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + secretServerGroupUser.UserId,
                            Display = secretServerGroupUser.UserName,
                            Ref = new Uri(SCIMBaseUrl + "v2/users/urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + secretServerGroupUser.UserId)
                        });
                    }
                }

                // Status 201 Created with the group as JSON. Task.FromResult only wraps the value
                // for the await.
                return await Task.FromResult(new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(objGroup)))
                {
                    StatusCode = (int)System.Net.HttpStatusCode.Created
                });
            }
            else
            {
                // Validation or SS errors from CreateUpdateGroupInSS pass through unchanged.
                return await Task.FromResult(createGroupResult);
            }
        }

        #endregion

        #region Put
        /// <summary>
        /// Replaces a group. It updates the name through CreateUpdateGroupInSS, then makes the SS
        /// membership equal the request's members: users already present are kept, missing ones are
        /// added, and the rest are deleted. It also answers OPTIONS, which takes the same path, so
        /// an OPTIONS request without a body gets the InvalidSchema result.
        /// </summary>
        [AcceptVerbs("PUT", "OPTIONS")]
        [Route("{groupId}")]
        public async Task<IActionResult> Put(string groupId, [FromBody] Group group)
        {
            if (group == null)
            {
                return await InvalidSchema();
            }

            //Update group in SS
            IActionResult createGroupResult = await CreateUpdateGroupInSS(groupId, group, "Put");
            // Passing "Put" makes the helper check every member and then send a PUT with the id in
            // the body. Membership is untouched until this succeeds.
            if (createGroupResult is OkObjectResult)
            {
                var response = (HttpResponseMessage)(createGroupResult as OkObjectResult).Value;
                var secretServerGroup = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await response.Content.ReadAsStringAsync());
                Group objGroup = new Group();
                objGroup.Id = "urn:ietf:params:scim:schemas:core:2.0:Group:" + secretServerGroup.ID;
                objGroup.DisplayName = secretServerGroup.Name;

                //Setting metadata
                objGroup.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerGroup.Created)), DateTimeKind.Utc);
                objGroup.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerGroup.Created)), DateTimeKind.Utc);
                objGroup.Meta.Location = new Uri(SCIMBaseUrl + "v2/groups/" + objGroup.Id);

                //Get all users from group
                response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GroupsByIDUsersUrl, groupId)), await SSBaseUrl(), await PlatformBaseUrl());
                // Current members are read with the route groupId. This one list drives both the
                // keep and the delete decisions below.
                if (!response.IsSuccessStatusCode)
                {
                    return await SSErrorResponse(response);
                }
                // Entries are removed from UserGroupList as requested members are matched, so
                // whatever is left after the loop is the set to delete.
                var secretServerUserGroupsSummaryRequestResponse = JsonConvert.DeserializeObject<SecretServerUserGroupsSummaryRequestResponse>(await response.Content.ReadAsStringAsync());
                // groupUsers collects the SS records of requested members already in the group.
                // They are reported without another SS call.
                var groupUsers = new List<SecretServerUserGroupRecord>();

                // memberFiltered collects requested members not yet in the group; each needs an
                // add call.
                var memberFiltered = new List<Member>();
                //Add New Member
                if (group.Members != null)
                {
                    // Duplicates are collapsed first, keeping the first entry per value, so a user
                    // listed twice is neither added twice nor matched twice.
                    group.Members = group.Members.GroupBy(a => a.Value)
                                    .Select(g => g.First()).ToList();
                    foreach (var member in group.Members)
                    {
                        //Check Resource if Exist
                        var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                        if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                        {
                            return await ResourceNotFound(member.Value, "The resource type does not match.");
                        }
                        //Check if user is already in group
                        if (secretServerUserGroupsSummaryRequestResponse.UserGroupList.Where(x => x.UserId == uniqueResourceUser.Id).Count() > 0)
                        {
                            // A user counts as present when any SS entry has the resolved Id, and
                            // all entries for that user leave the pending-delete list. Example: SS
                            // has users 1, 2 and 3 and the request lists 2 and 4. User 2 is kept,
                            // 4 goes to memberFiltered, and 1 and 3 remain to be deleted.
                            groupUsers.Add(secretServerUserGroupsSummaryRequestResponse.UserGroupList.Where(x => x.UserId == uniqueResourceUser.Id).FirstOrDefault());
                            secretServerUserGroupsSummaryRequestResponse.UserGroupList.RemoveAll(x => x.UserId == uniqueResourceUser.Id);
                        }
                        else
                        {
                            memberFiltered.Add(group.Members.Where(x => x.Value == member.Value).FirstOrDefault());
                        }



                    }

                    // The response lists newly added members first, then members that were already
                    // present.
                    objGroup.Members = new List<Models.Member>();
                    foreach (var member in memberFiltered)
                    {

                        var bodyGroupUser = new Dictionary<string, string>();
                        // Each new member is resolved again to get the SS user id for the add
                        // body.
                        var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                        if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                        {
                            return await ResourceNotFound(member.Value, "The resource type does not match.");
                        }
                        bodyGroupUser.Add("userId", uniqueResourceUser.Id);

                        var addMemberResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateUserInGroupsUrl, secretServerGroup.ID)), body: bodyGroupUser, await SSBaseUrl(), await PlatformBaseUrl());

                        // A failed add stops the request. The name update and any earlier adds are
                        // already applied in SS, and no deletes have run yet.
                        if (!addMemberResponse.IsSuccessStatusCode)
                        {
                            return await SSErrorResponse(addMemberResponse);
                        }
                        var secretServerGroupUser = JsonConvert.DeserializeObject<SecretServerUserGroupRecord>(await addMemberResponse.Content.ReadAsStringAsync());
                        objGroup.Members.Add(new Member()
                        {
                            Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + secretServerGroupUser.UserId,
                            Display = secretServerGroupUser.UserName,
                            Ref = new Uri(SCIMBaseUrl + "v2/users/urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + secretServerGroupUser.UserId)
                        });
                    }
                    // Members that were already present are rebuilt from the SS records captured
                    // in groupUsers.
                    foreach (var member in groupUsers)
                    {
                        objGroup.Members.Add(new Member()
                        {
                            Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + member.UserId,
                            Display = member.UserName,
                            Ref = new Uri(SCIMBaseUrl + "v2/users/urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + member.UserId)
                        });
                    }
                }




                // Deletes run after all adds. When the request had no members, nothing was removed
                // from this list, so every current member is deleted.
                if (secretServerUserGroupsSummaryRequestResponse.UserGroupList != null)
                {

                    //Delete remaining users
                    foreach (var member in secretServerUserGroupsSummaryRequestResponse.UserGroupList)
                    {
                        // SS_DeleteUserFromGroupUrl takes the group id and the SS user id. The
                        // first failure returns that error, with earlier deletes already done.
                        var deleteMemberResponse = await _httpClientHelper.DeleteURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_DeleteUserFromGroupUrl, groupId, member.UserId)), await SSBaseUrl(), await PlatformBaseUrl());
                        if (!deleteMemberResponse.IsSuccessStatusCode)
                        {
                            return await SSErrorResponse(deleteMemberResponse);
                        }
                    }

                }



                // Replace answers 200 with the rebuilt group.
                return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(objGroup))));
            }
            else
            {
                return await Task.FromResult(createGroupResult);
            }
        }
        #endregion

        #region Patch

        /// <summary>
        /// Applies SCIM PATCH operations in order. Member changes are sent to SS as each operation
        /// is handled. A displayName change is only recorded on the fetched record and sent in a
        /// single PUT after every operation succeeds. If an operation returns early, member changes
        /// from earlier operations stay in SS while the name change is dropped.
        /// </summary>
        [Route("{groupId}")]
        [HttpPatch]
        public async Task<IActionResult> Patch(string groupId, [FromBody] PatchRequest patchRequest)
        {
            // CheckPatchError rejects malformed requests before the group is read. A non-null
            // result is the error to return.
            var statusCheck = await CheckPatchError(patchRequest);
            if (statusCheck != null)
            {
                return statusCheck;
            }
            var responseGroup = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_GroupsByIDUrl + groupId), await SSBaseUrl(), await PlatformBaseUrl());
            if (responseGroup.IsSuccessStatusCode)
            {
                var secretServerGroup = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await responseGroup.Content.ReadAsStringAsync());
                // addGroup records that an operation could have changed the name, so the group PUT
                // is needed at the end.
                var addGroup = false;
                foreach (var _operation in patchRequest.Operations)
                {

                    //Find Field
                    var field = await FindField(_operation.Path);
                    // FindField reduces the operation path to an attribute name, lowercased unless
                    // it is null or empty. An empty result routes the operation to the branch that
                    // reads attributes from the value object.
                    var fieldItem = string.IsNullOrEmpty(field) ? field : field.ToLower();
                    // Operation names are compared after lowercasing, so Add, ADD and add behave
                    // alike.
                    string operation = _operation.OperationType.ToLower();


                    // id is rejected with a mutability error in every operation type.
                    if (fieldItem == "id")
                    {
                        return await Mutability("id");
                    }
                    // In add, displayName and members are handled directly, and an empty path
                    // means the value is an object of attributes. Any other path is passed over
                    // without change.
                    if (operation == "add")
                    {
                        if (fieldItem == "displayname")
                        {
                            addGroup = true;
                            secretServerGroup.Name = _operation.Value;
                        }
                        else if (fieldItem == "members")
                        {
                            try
                            {
                                // The value is turned into JSON text and read as a member list. A
                                // value that is not an array of member objects throws and is
                                // reported through InvalidValue.
                                List<SCIM.Models.Member> memberList = JsonConvert.DeserializeObject<List<SCIM.Models.Member>>(Convert.ToString(_operation.Value));

                                // For add, GroupPathOperations validates every listed user and
                                // then adds each one; nothing is removed.
                                IActionResult createGroupPatchResult = await GroupPathOperations(memberList, groupId, operation, _operation.Path);
                                if (createGroupPatchResult != null)
                                {
                                    return createGroupPatchResult;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The inner exception's message is used when there is one,
                                // otherwise the outer message.
                                return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(fieldItem))
                            {
                                try
                                {
                                    addGroup = true;
                                    // A null value leaves nothing to apply but addGroup is already
                                    // set, so the group is still sent back to SS with its current
                                    // name.
                                    if (_operation.Value != null)
                                    {
                                        foreach (var item in _operation.Value.Children())
                                        {
                                            // Each child of a JSON object is a JProperty. An array
                                            // value makes this cast throw, which the catch turns
                                            // into InvalidValue.
                                            JProperty jProperty = (JProperty)item;
                                            if (jProperty.Name.ToLowerInvariant() == "members")
                                            {
                                                var memberList = JsonConvert.DeserializeObject<List<SCIM.Models.Member>>(Convert.ToString(jProperty.Value));

                                                // For a top-level property, jProperty.Path is just
                                                // its name, such as members. GroupPathOperations
                                                // only uses that path for replace.
                                                IActionResult createGroupPatchResult = await GroupPathOperations(memberList, groupId, operation, jProperty.Path);
                                                if (createGroupPatchResult != null)
                                                {
                                                    return createGroupPatchResult;
                                                }
                                            }
                                            else
                                            {
                                                // FindPathSetValue accepts any name that matches a
                                                // Group property and returns either the record,
                                                // possibly renamed, or an InvalidValue error for an
                                                // unknown name.
                                                var secretServerField = await FindPathSetValue(secretServerGroup, jProperty.Name.ToLower(), jProperty.Value);
                                                if (secretServerField is IActionResult)
                                                {
                                                    return (IActionResult)secretServerField;
                                                }
                                                else
                                                {
                                                    secretServerGroup = (SecretServerGroupRecord)secretServerField;
                                                }
                                            }
                                        }

                                    }

                                }
                                catch (Exception ex)
                                {
                                    return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                }
                            }
                        }


                    }

                    else if (operation == "remove")
                    {
                        if (fieldItem == "displayname")
                        {
                            // displayName cannot be removed, so this returns a mutability error.
                            return await Mutability("displayName");
                        }
                        else if (fieldItem == "members")
                        {
                            // removeGroupResult stays null when the removal succeeds.
                            IActionResult removeGroupResult = null;
                            if (_operation.Value != null)
                            {
                                // With a value, only the bare members path is accepted, and the
                                // listed members are turned into a filter path. A filtered path
                                // such as members[...] combined with a value gets
                                // UnSupportedValueAttribute.
                                if (_operation.Path.ToLower() == "members")
                                {
                                    try
                                    {
                                        string filterstring = "";
                                        List<SCIM.Models.Member> memberList = JsonConvert.DeserializeObject<List<SCIM.Models.Member>>(Convert.ToString(_operation.Value));
                                        // Example: values u1 and u2 give the path members[value
                                        // ="u1" or value ="u2"], which RemoveGroupUsers then
                                        // translates and applies to the current members.
                                        var values = memberList.Select(x => "value =\"" + x.Value + "\"").ToArray();
                                        filterstring = string.Join(" or ", values);
                                        _operation.Path = "members[" + filterstring + "]";
                                    }
                                    catch (Exception ex)
                                    {
                                        // A value that can't be read as a member list is answered
                                        // with NoTarget here, not InvalidValue.
                                        return await NoTarget(fieldItem, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                    }
                                }

                                else
                                {
                                    return await UnSupportedValueAttribute("");
                                }

                                removeGroupResult = await RemoveGroupUsers(_operation.Path, groupId);
                            }
                            else
                            {
                                // Without a value the path itself selects the members. The bare
                                // members path removes all current members, and a filter such as
                                // members[value eq ...] removes only those that match.
                                removeGroupResult = await RemoveGroupUsers(_operation.Path, groupId);
                            }

                            if (removeGroupResult != null)
                            {
                                return removeGroupResult;
                            }

                        }

                    }
                    else if (operation == "replace")
                    {
                        // replace handles displayName the same way add does.
                        if (fieldItem == "displayname")
                        {
                            addGroup = true;
                            secretServerGroup.Name = _operation.Value;
                        }
                        else if (fieldItem == "members")
                        {
                            try
                            {
                                // For replace, GroupPathOperations validates the users, removes
                                // the current members selected by the path, then adds the list.
                                // With the path members, every current member is removed first, so
                                // the group ends with the listed users.
                                List<SCIM.Models.Member> memberList = JsonConvert.DeserializeObject<List<SCIM.Models.Member>>(Convert.ToString(_operation.Value));

                                IActionResult createGroupPatchResult = await GroupPathOperations(memberList, groupId, operation, _operation.Path);
                                if (createGroupPatchResult != null)
                                {
                                    return createGroupPatchResult;
                                }
                            }
                            catch (Exception ex)
                            {
                                return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(fieldItem))
                            {
                                try
                                {
                                    addGroup = true;
                                    // A null value throws on Children and is answered with
                                    // InvalidValue.
                                    foreach (var item in _operation.Value.Children())
                                    {
                                        JProperty jProperty = (JProperty)item;
                                        if (jProperty.Name.ToLowerInvariant() == "members")
                                        {
                                            var memberList = JsonConvert.DeserializeObject<List<SCIM.Models.Member>>(Convert.ToString(jProperty.Value));

                                            // A members property here goes through the replace
                                            // path of GroupPathOperations, so current members are
                                            // removed before the listed ones are added.
                                            IActionResult createGroupPatchResult = await GroupPathOperations(memberList, groupId, operation, jProperty.Path);
                                            if (createGroupPatchResult != null)
                                            {
                                                return createGroupPatchResult;
                                            }
                                        }
                                        else
                                        {
                                            var secretServerField = await FindPathSetValue(secretServerGroup, jProperty.Name.ToLower(), jProperty.Value);
                                            if (secretServerField is IActionResult)
                                            {
                                                return (IActionResult)secretServerField;
                                            }
                                            else
                                            {
                                                secretServerGroup = (SecretServerGroupRecord)secretServerField;
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                }
                            }
                        }

                    }

                }
                // The name PUT happens only when an operation targeted displayName or used an
                // empty path. Member changes from earlier operations are already in SS whether or
                // not this PUT succeeds.
                if (addGroup)
                {
                    var addResponse = await CreateGroupPatch(secretServerGroup);

                    if (!addResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(addResponse);
                    }
                }
                // CreateSCIMGroup builds the response from the possibly renamed record and a fresh
                // member read.
                return await CreateSCIMGroup(secretServerGroup);

            }
            return await SSErrorResponse(responseGroup);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Deletes a group only if SS reports it as enabled. A disabled group gets a not-found
        /// error naming the group URN, and a successful delete returns 204 No Content.
        /// </summary>
        [Route("{groupId}")]
        [HttpDelete]
        public async Task<IActionResult> Delete(string groupId)
        {
            //Check if group exist or enabled
            var responseGroup = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_GroupsByIDUrl + groupId), await SSBaseUrl(), await PlatformBaseUrl());
            if (responseGroup.IsSuccessStatusCode)
            {
                var secretServerGroup = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await responseGroup.Content.ReadAsStringAsync());
                if (secretServerGroup.Enabled)
                {
                    // The delete response replaces responseGroup, so if SS refuses the delete, the
                    // final SSErrorResponse reports that response rather than the lookup.
                    responseGroup = await _httpClientHelper.DeleteURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateUpdateGroupsUrl + groupId), await SSBaseUrl(), await PlatformBaseUrl());
                    if (responseGroup.IsSuccessStatusCode)
                    {
                        return new NoContentResult();
                    }
                }
                else
                {
                    // For example, groupId 7 is reported as
                    // urn:ietf:params:scim:schemas:core:2.0:Group:7.
                    return await ResourceNotFound("urn:ietf:params:scim:schemas:core:2.0:Group:" + groupId, "Group is disabled.");
                }

            }
            return await SSErrorResponse(responseGroup);
        }
        #endregion

        #region Non Action Method
        /// <summary>
        /// Shared by Post and Put: it validates the request, then creates or updates the group in
        /// SS without touching membership. On success it returns Ok wrapping the raw SS
        /// HttpResponseMessage so the caller can read the saved record. Every failure is already a
        /// SCIM error result.
        /// </summary>
        [NonAction()]
        private async Task<IActionResult> CreateUpdateGroupInSS(string GroupId, Group group, string requestType)
        {
            HttpResponseMessage sendRequestResponse = null;
            // A missing or empty displayName is logged and answered with 400 invalidValue before
            // any SS call.
            if (string.IsNullOrEmpty(group.DisplayName))
            {
                await LogManager.Add(ScimErrorDetail.AttributeRequired("displayName"), System.Net.HttpStatusCode.BadRequest);
                return await Task.FromResult(new BadRequestObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(System.Net.HttpStatusCode.BadRequest, ScimErrorType.InvalidValue.Type, ScimErrorDetail.AttributeRequired("displayName"))))));
            }

            // Each distinct member must resolve to a users resource and to an SS user that is
            // enabled and not an application account. The first member that fails any check ends
            // validation with that error, and no group is written.
            if (group.Members != null)
            {
                //duplicate member 
                foreach (var member in group.Members.GroupBy(a => a.Value)
                               .Select(g => g.First()).ToList())
                {
                    var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                    if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                    {
                        return await ResourceNotFound(member.Value, "The resource type does not match.");
                    }
                    var response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + uniqueResourceUser.Id), await SSBaseUrl(), await PlatformBaseUrl());
                    if (response.IsSuccessStatusCode)
                    {
                        var secretServerUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await response.Content.ReadAsStringAsync());
                        if (!Convert.ToBoolean(secretServerUser.Enabled) || secretServerUser.IsApplicationAccount)
                        {
                            return await ResourceNotFound(member.Value, "User is disabled or application user.");
                        }
                    }
                    else
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return await SSErrorResponse(response);
                        }
                    }
                }
            }



            //Prepare body
            var body = new Dictionary<string, string>();
            // Every create or update sends the name with enabled set to true and hasGroupOwners
            // set to false. The PUT form also carries the id.
            body.Add("name", group.DisplayName);
            body.Add("enabled", "true");
            body.Add("hasGroupOwners", "false");
            if (requestType == "Put")
            {
                body.Add("id", GroupId);
                //send a request
                sendRequestResponse = await _httpClientHelper.PutURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateUpdateGroupsUrl + GroupId), body, await SSBaseUrl(), await PlatformBaseUrl());
            }
            else
            {
                //send a request
                sendRequestResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateUpdateGroupsUrl), body, await SSBaseUrl(), await PlatformBaseUrl());
            }

            // A create or update that SS does not accept is mapped through SSErrorResponse.
            if (!sendRequestResponse.IsSuccessStatusCode)
            {
                return await SSErrorResponse(sendRequestResponse);
            }

            return Ok(sendRequestResponse);
        }

        /// <summary>
        /// Answers list and search requests. The SQLite tables are created and the connection
        /// opened first, then both SS reports are loaded into a DataSet and copied into SQLite.
        /// Only after that is the SCIM filter translated and run. Failures while building the data
        /// are split by exception type, while any failure in filtering, sorting, paging or shaping
        /// becomes a filter-format error that quotes the original filter.
        /// </summary>
        [NonAction()]
        private async Task<IActionResult> Query(ScimQueryOptions options)
        {
            // Without options, the first ten groups from index 1 are returned unfiltered.
            if (options == null)
            {
                options = new ScimQueryOptions()
                {
                    StartIndex = 1,
                    Count = 10,
                    Filter = string.Empty
                };
            }
            // The client's filter is kept here because options.Filter is overwritten with SQL
            // below, and error messages quote what the client sent.
            string filter = options.Filter;
            DataSet ds;
            dynamic resources;
            try
            {
                CreateSQLiteTable();
                var dsResult = await AddJSONToDataTable();
                // AddJSONToDataTable returns either the filled DataSet or an error result. The
                // error result becomes the response, and the finally block still closes the
                // connection.
                if (dsResult is DataSet)
                {
                    InsertDataIntoSqliteTable(dsResult);
                }
                else
                {
                    return dsResult;
                }

                try
                {
                    var scimFilter = new ScimFilter();
                    // The filter is lowercased and converted by FormatStringSQLite into a SQLite
                    // where clause. The text columns are declared COLLATE NOCASE, so text
                    // comparisons ignore case.
                    options.Filter = scimFilter.FormatStringSQLite(options.Filter?.ToLower()).ToString();
                    // SortBy is lowercased and passed through ChangeDateColumn before it reaches
                    // the ORDER BY.
                    options.SortBy = scimFilter.ChangeDateColumn(options.SortBy?.ToLower());
                    ds = FilterDataFromSQLite(options);
                    // The page of rows is converted to Group objects, serialized to JSON, then cut
                    // down to the requested attributes.
                    resources = IncludeAndExcludeFields(JsonConvert.SerializeObject(ConvertDataSetTOListObject(ds.Tables["Records"])), options);
                }
                catch (Exception ex)
                {
                    // Any exception in this inner block, including SQLite errors from the
                    // generated query, is answered as a badly formed filter.
                    return await FilterNotInProperFormat(filter, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                }



            }
            catch (InvalidOperationException ex)
            {
                // Only exceptions from table creation, report loading and insertion reach these
                // handlers. An InvalidOperationException gets the SQLite error response, and
                // anything else gets the report error response.
                return await SQLiteErrorResponse(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                return await SSUnKnownReportError(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
            finally
            {
                // FilterDataFromSQLite closes the connection on success; this block covers early
                // returns and exceptions.
                if (sqlite_conn != null)
                {
                    if (sqlite_conn.State == ConnectionState.Open)
                    {
                        sqlite_conn.Close();
                    }
                }
            }
            // TotalResults is the count of distinct groups before paging. A StartIndex of 0 or
            // less is reported as 1, and ItemsPerPage echoes the requested Count, not the number
            // of groups returned.
            var result = new ScimListResponse()
            {
                TotalResults = Convert.ToInt32(ds.Tables["TotalRecords"].Select().FirstOrDefault()["Total"]),
                StartIndex = options.StartIndex > 0 ? options.StartIndex : 1,
                ItemsPerPage = options.Count,
                Resources = resources
            };
            return new OkObjectResult(result);

        }

        /// <summary>
        /// Builds the empty in-memory shape for report data: a Groups table keyed by Id, plus Meta,
        /// Members and LinkedObject tables tied to it through GroupId. Adding the relations also
        /// adds constraints. A child row whose GroupId has no Groups row, or a repeated group Id,
        /// throws when the row is added.
        /// </summary>
        [NonAction()]
        public DataSet CreateDataSet()
        {
            DataSet _dataSet = new DataSet();
            DataTable _dataTableGroup = new DataTable();
            DataTable _dataTableMeta = new DataTable();
            DataTable _dataTableMember = new DataTable();
            DataTable _dataTablelinkedObject = new DataTable();

            _dataTableGroup.TableName = "Groups";
            _dataTableMeta.TableName = "Meta";
            _dataTableMember.TableName = "Members";
            _dataTablelinkedObject.TableName = "LinkedObject";

            DataColumn _column = _dataTableGroup.Columns.Add("Id", typeof(string));
            _dataTableGroup.PrimaryKey = new DataColumn[] { _column };
            _dataTableGroup.Columns.Add("Schemas", typeof(string));
            _dataTableGroup.Columns.Add("DisplayName", typeof(string));

            _dataSet.Tables.Add(_dataTableGroup);

            _dataTableMeta.Columns.Add("GroupId", typeof(string));
            _dataTableMeta.Columns.Add("ResourceType", typeof(string));
            _dataTableMeta.Columns.Add("Created", typeof(DateTime));
            _dataTableMeta.Columns.Add("LastModified", typeof(DateTime));
            // The column is named location, but AddJSONToDataTable writes rowMeta["Location"].
            // DataRow lookups fall back to a case-insensitive match, so both names refer to this
            // column.
            _dataTableMeta.Columns.Add("location", typeof(String));
            _dataTableMeta.Columns.Add("Version", typeof(String));
            // The epoch columns hold seconds computed by DateTimeUtils.ConvertDateTimetoUTCSecond
            // from the created time.
            _dataTableMeta.Columns.Add("epochcreated", typeof(long));
            _dataTableMeta.Columns.Add("epochlastModified", typeof(long));


            _dataSet.Tables.Add(_dataTableMeta);
            var _relation = new DataRelation("_relMeta", _dataSet.Tables["Groups"].Columns["Id"], _dataSet.Tables["Meta"].Columns["GroupId"]);
            _dataSet.Relations.Add(_relation);

            _dataTableMember.Columns.Add("GroupId", typeof(string));
            _dataTableMember.Columns.Add("Display", typeof(string));
            _dataTableMember.Columns.Add("Value", typeof(string));
            // $ref holds the member URL built from SCIMBaseUrl and the raw user id.
            _dataTableMember.Columns.Add("$ref", typeof(string));

            _dataSet.Tables.Add(_dataTableMember);
            var _relationMember = new DataRelation("_relMember", _dataSet.Tables["Groups"].Columns["Id"], _dataSet.Tables["Members"].Columns["GroupId"]);
            _dataSet.Relations.Add(_relationMember);


            _dataTablelinkedObject.Columns.Add("GroupId", typeof(string));
            _dataTablelinkedObject.Columns.Add("source", typeof(string));
            _dataTablelinkedObject.Columns.Add("nativeIdentifier", typeof(string));

            _dataSet.Tables.Add(_dataTablelinkedObject);
            var _relationLinkedObject = new DataRelation("_rellinkedObject", _dataSet.Tables["Groups"].Columns["Id"], _dataSet.Tables["LinkedObject"].Columns["GroupId"]);
            _dataSet.Relations.Add(_relationLinkedObject);
            return _dataSet;
        }

        /// <summary>
        /// Loads all group data from SS in two report runs and returns a filled DataSet, or an
        /// error result when a report can't be created or run. For each report it looks up a report
        /// by name in the SS report list. If none exists, it creates one from a SQL file under
        /// ContentRootPath, then posts the id to SS_ReportUserActivityUrl. The groups report runs
        /// first because member rows can only be added once their group rows exist.
        /// </summary>
        [NonAction()]
        public async Task<dynamic> AddJSONToDataTable()
        {
            HttpResponseMessage response = null;

            // The report list is read once and reused for both lookups below.
            var reportsResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_All_Report), await SSBaseUrl(), await PlatformBaseUrl());
            var secretServerReportResponse = JsonConvert.DeserializeObject<SecretServerReportSummaryRequestResponse>(await reportsResponse.Content.ReadAsStringAsync());
            // A missing report leaves reportId null, and GetValueOrDefault treats null and 0 alike
            // as not found.
            int? reportId = secretServerReportResponse.ReportList.FirstOrDefault(x => x.Name == ScimConstants.SS_URL.SS_Report_All_Group)?.ID;
            if (reportId.GetValueOrDefault() == 0)
            {
                var bodyReport = new Dictionary<string, string>();
                bodyReport.Add("name", ScimConstants.SS_URL.SS_Report_All_Group);
                bodyReport.Add("categoryId", ScimConstants.SS_URL.SS_GroupCategoryID);
                // The report SQL is read from SqlQuery/SS_Report_All_Group.sql under
                // ContentRootPath. A missing file throws, and Query's general handler reports it.
                bodyReport.Add("reportSql", System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_All_Group.sql")));
                bodyReport.Add("description", ScimConstants.SS_URL.SS_Report_All_Group);
                var createReportResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_Create_Custom_Report), bodyReport, await SSBaseUrl(), await PlatformBaseUrl());
                if (createReportResponse.IsSuccessStatusCode)
                {
                    var report = JsonConvert.DeserializeObject<SecretServerReport>(await createReportResponse.Content.ReadAsStringAsync());
                    reportId = report.ID;
                }
                else
                {
                    // The SS body is logged when there is one, otherwise the status plus a marker
                    // naming this step. The client only gets the generic create-report failure.
                    string error;
                    if (createReportResponse.Content != null)
                    {
                        error = await createReportResponse.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        error = createReportResponse.StatusCode.ToString() + " Method: GroupController => AddJSONToDataTable => CreateUserReport";
                    }
                    await LogManager.Add(error, System.Net.HttpStatusCode.BadRequest);
                    return await SSCreateReportFail();
                }
            }


            var body = new Dictionary<string, string>();
            // The report is run by posting its id as text. reportId is either the id found in the
            // list or the one just created.
            body.Add("id", Convert.ToString(reportId));
            response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());

            // The DataSet is created after the groups report has been requested and is filled only
            // if that request succeeded.
            DataSet _dataSet = CreateDataSet();
            if (response.IsSuccessStatusCode)
            {
                // Each row is a positional array: 0 is the group id, 1 the name, 2 the created
                // time, 4 the native identifier and 5 the source. Index 3 is not read.
                var secretServerReportUserActivity = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await response.Content.ReadAsStringAsync());

                if (secretServerReportUserActivity.rows.Count() > 0)
                {
                    var userGroup = new Group();
                    // get list of all groups
                    foreach (var item in secretServerReportUserActivity.rows)
                    {
                        var Id = item[0];

                        //Create Row and Sub Data
                        var row = _dataSet.Tables["Groups"].NewRow();

                        row["Id"] = Id;
                        // Schemas is taken from a new Group instance, so each row gets the model's
                        // default value.
                        row["Schemas"] = userGroup.Schemas;
                        row["DisplayName"] = item[1];

                        _dataSet.Tables["Groups"].Rows.Add(row);

                        var rowMeta = _dataSet.Tables["Meta"].NewRow();
                        rowMeta["GroupId"] = Id;
                        rowMeta["ResourceType"] = "Group";
                        // The created time fills both Created and LastModified. The epoch columns
                        // are that same time read as UTC and converted to seconds.
                        rowMeta["Created"] = item[2];
                        rowMeta["LastModified"] = item[2];
                        rowMeta["epochcreated"] = DateTimeUtils.ConvertDateTimetoUTCSecond(DateTime.SpecifyKind(Convert.ToDateTime(item[2]), DateTimeKind.Utc));
                        rowMeta["epochlastModified"] = DateTimeUtils.ConvertDateTimetoUTCSecond(DateTime.SpecifyKind(Convert.ToDateTime(item[2]), DateTimeKind.Utc));
                        rowMeta["Version"] = "1";
                        // Location ends with the bare SS id here. ConvertDataSetTOListObject
                        // rebuilds the URL through CreateRefField.
                        rowMeta["Location"] = SCIMBaseUrl + "v2/groups/" + Id;

                        _dataSet.Tables["Meta"].Rows.Add(rowMeta);

                        // A linked-object row is added only when both the native identifier and
                        // the source are non-empty. Convert.ToString turns null into an empty
                        // string, so null counts as empty.
                        if (!string.IsNullOrEmpty(Convert.ToString(item[4])) && !string.IsNullOrEmpty(Convert.ToString(item[5])))
                        {
                            var rowLinkedObject = _dataSet.Tables["LinkedObject"].NewRow();

                            rowLinkedObject["GroupId"] = Id;
                            rowLinkedObject["source"] = item[5];
                            rowLinkedObject["nativeIdentifier"] = item[4];




                            _dataSet.Tables["LinkedObject"].Rows.Add(rowLinkedObject);
                        }
                    }
                }
            }
            else
            {
                string error;
                if (response.Content != null)
                {
                    error = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    error = response.StatusCode.ToString() + " Method: GroupController => AddJSONToDataTable => ExecuteGetGroupReport";
                }
                await LogManager.Add(error, System.Net.HttpStatusCode.BadRequest);
                // The groups report could not be run. The SS body or status is logged, and a
                // generic report error is returned.
                return await SSUnKnownReportError();
            }

            // The second report lists user and group pairs and uses the same find-or-create steps
            // with its own SQL file.
            reportId = secretServerReportResponse.ReportList.FirstOrDefault(x => x.Name == ScimConstants.SS_URL.SS_Report_All_User_Groups)?.ID;

            if (reportId.GetValueOrDefault() == 0)
            {
                var bodyReport = new Dictionary<string, string>();
                bodyReport.Add("name", ScimConstants.SS_URL.SS_Report_All_User_Groups);
                bodyReport.Add("categoryId", ScimConstants.SS_URL.SS_GroupCategoryID);
                bodyReport.Add("reportSql", System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Rerport_All_User_Groups.sql")));
                bodyReport.Add("description", ScimConstants.SS_URL.SS_Report_All_User_Groups);

                var createReportResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_Create_Custom_Report), bodyReport, await SSBaseUrl(), await PlatformBaseUrl());

                if (createReportResponse.IsSuccessStatusCode)
                {
                    var report = JsonConvert.DeserializeObject<SecretServerReport>(await createReportResponse.Content.ReadAsStringAsync());
                    reportId = report.ID;
                }
                else
                {
                    string error;
                    if (createReportResponse.Content != null)
                    {
                        error = await createReportResponse.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        error = createReportResponse.StatusCode.ToString() + " Method: GroupController => AddJSONToDataTable => CreateAllUserGroupsReport";
                    }
                    await LogManager.Add(error, System.Net.HttpStatusCode.BadRequest);
                    return await SSCreateReportFail();
                }
            }


            response = null;
            var bodyGroupUsers = new Dictionary<string, string>();
            bodyGroupUsers.Add("id", Convert.ToString(reportId));

            response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), bodyGroupUsers, await SSBaseUrl(), await PlatformBaseUrl());

            if (response.IsSuccessStatusCode)
            {
                var secretServerReportUserActivity = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await response.Content.ReadAsStringAsync());

                if (secretServerReportUserActivity.rows.Count() > 0)
                {
                    // get list of all group members
                    foreach (var item in secretServerReportUserActivity.rows)
                    {
                        // Rows here are positional too: 0 is the user id, 2 the group id and 3 the
                        // display name.
                        var row = _dataSet.Tables["Members"].NewRow();

                        // item[2] must match a group Id loaded from the first report; otherwise
                        // the relation constraint throws while the row is added.
                        row["GroupId"] = item[2];
                        row["Display"] = item[3];
                        row["Value"] = item[0];
                        // The ref uses the raw user id. The User URN is added when rows are turned
                        // back into Member objects.
                        row["$ref"] = SCIMBaseUrl + "v2/users/" + item[0];

                        _dataSet.Tables["Members"].Rows.Add(row);

                    }
                }
            }
            else
            {
                string error;
                if (response.Content != null)
                {
                    error = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    error = response.StatusCode.ToString() + " Method: GroupController => AddJSONToDataTable => ExecuteAllUserGroupsReport";
                }
                await LogManager.Add(error, System.Net.HttpStatusCode.BadRequest);
                return await SSUnKnownReportError();
            }
            // Both reports are loaded. Query passes this DataSet to InsertDataIntoSqliteTable.
            return _dataSet;

        }

        /// <summary>
        /// Creates the four SQLite tables in one batch and opens sqlite_conn from
        /// GetConnectionString, leaving it open for the inserts and the filter query that follow.
        /// The statements have no IF NOT EXISTS, so the database must not already hold these
        /// tables.
        /// </summary>
        [NonAction()]
        private void CreateSQLiteTable()
        {
            // Id is an INTEGER primary key and every text column is COLLATE NOCASE, so filters and
            // sorts on text ignore case.
            var sqlquery = "create table Groups (Id INTEGER primary key," +
                "Schemas TEXT COLLATE NOCASE, DisplayName TEXT COLLATE NOCASE);" +
                "create table Meta(GroupId INTEGER , resourceType  TEXT COLLATE NOCASE, created  TEXT COLLATE NOCASE," +
                " lastModified TEXT COLLATE NOCASE, location  TEXT COLLATE NOCASE, version  TEXT COLLATE NOCASE,epochcreated INTEGER,epochlastModified INTEGER," +
                " FOREIGN KEY(GroupId) REFERENCES Groups(Id));" +
                "create table Members(GroupId INTEGER , Display TEXT COLLATE NOCASE, " +
                "Value TEXT COLLATE NOCASE, ref TEXT COLLATE NOCASE, FOREIGN KEY(GroupId) REFERENCES Groups(Id));" +
                "create table LinkedObject(GroupId INTEGER , source TEXT COLLATE NOCASE, " +
                "nativeIdentifier TEXT COLLATE NOCASE, FOREIGN KEY(GroupId) REFERENCES Groups(Id));";

            // The connection is kept in the shared field so the later steps and Query's finally
            // block use the same one.
            sqlite_conn = new SQLiteConnection(GetConnectionString());
            sqlite_conn.Open();
            SQLiteCommand cmd = sqlite_conn.CreateCommand();
            cmd.CommandText = sqlquery;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the query in three steps on the open connection. First it builds TempGroups as the
        /// filtered, ordered left join of groups with meta, members and linked objects. Next it
        /// selects every joined row for one page of distinct group ids. Last it counts distinct ids
        /// and drops TempGroups. It closes the connection before returning.
        /// </summary>
        [NonAction()]
        private DataSet FilterDataFromSQLite(ScimQueryOptions options)
        {

            var _dataSet = new DataSet();
            _dataSet.Tables.Add("Records");
            _dataSet.Tables.Add("TotalRecords");

            StringBuilder strSQLQuerySelect = new StringBuilder();

            // Joined columns are aliased with dotted names such as meta.created and members.Value,
            // and ConvertDataSetTOListObject reads the rows back by these names.
            strSQLQuerySelect.Append("CREATE TABLE TempGroups AS " +
                " Select Groups.Id , Groups.schemas, Groups.displayName," +
                "Meta.GroupId as \"meta.GroupId\", Meta.resourceType as \"meta.resourceType\", " +
                "Meta.created as \"meta.created\", Meta.lastModified as \"meta.lastModified\", Meta.location as \"meta.location\"," +
                " Meta.version as \"meta.version\"" +
                ",Members.GroupId as \"members.GroupId\" ,Members.Display as \"members.Display\"" +
                ",Members.Value as \"members.Value\",Members.ref as \"members.Ref\"" +
                ",LinkedObject.GroupId as \"linkedobject.GroupId\" , LinkedObject.source as \"linkedobject.source\", " +
                "LinkedObject.nativeIdentifier as \"linkedobject.nativeIdentifier\"" +
                " from " +
                " Groups left join Meta on Groups.ID=Meta.GroupId left join Members on Groups.ID=Members.GroupId" +
                " left join LinkedObject on Groups.ID=LinkedObject.GroupId");

            // The where clause applies to joined rows, so TempGroups keeps only the rows that
            // match. A condition on a member column therefore keeps only the member rows that
            // satisfy it.
            if (!string.IsNullOrEmpty(options.Filter))
            {
                strSQLQuerySelect.Append(" where " + options.Filter + " ");
            }

            // SortBy is used only if it consists of word characters, dots and double quotes.
            // Anything else, or no sort at all, orders by DisplayName ascending. SortOrder must be
            // exactly descending to get DESC.
            if (!string.IsNullOrEmpty(options.SortBy) && System.Text.RegularExpressions.Regex.IsMatch(options.SortBy, @"^[\w\.""]+$"))
            {
                strSQLQuerySelect.Append(" Order by " + options.SortBy);
                if (options.SortOrder == "descending")
                {
                    strSQLQuerySelect.Append(" COLLATE NOCASE DESC");
                }
                else
                {
                    strSQLQuerySelect.Append(" COLLATE NOCASE ASC");
                }
            }
            else
            {
                strSQLQuerySelect.Append(" Order by DisplayName COLLATE NOCASE ASC ");
            }

            // Paging counts groups, not joined rows. With StartIndex 11 and Count 10 the subquery
            // uses OFFSET (11-1) = 10 and takes distinct Ids 11 to 20. The join then returns every
            // TempGroups row for those ten groups.
            strSQLQuerySelect.Append("; Select * from TempGroups T1 inner join (Select distinct Id from TempGroups LIMIT " + options.Count.ToString() + " OFFSET (" + options.StartIndex.ToString() + "-1)) as T2 On T1.Id=T2.Id ");

            SQLiteDataAdapter ad = new SQLiteDataAdapter(strSQLQuerySelect.ToString(), sqlite_conn);
            ad.Fill(_dataSet.Tables["Records"]);

            // The total is taken from TempGroups, so it counts the groups that passed the filter
            // before paging. The table is dropped afterwards.
            var strSQLTotal = "Select count( distinct Id) as Total from TempGroups; drop table TempGroups;";
            ad = new SQLiteDataAdapter(strSQLTotal, sqlite_conn);
            ad.Fill(_dataSet.Tables["TotalRecords"]);
            sqlite_conn.Close();
            return _dataSet;
        }

        /// <summary>
        /// Turns the joined, paged rows into LinkedObjectGroup objects, one per distinct Id in
        /// first-seen order. The first row for an Id builds the group, gathering its members and
        /// linked object from all rows with that Id; later rows for the same Id are skipped. For
        /// example, a group with three members joined to one linked object arrives as three rows
        /// and yields one group with three members.
        /// </summary>
        [NonAction()]
        private List<Group> ConvertDataSetTOListObject(System.Data.DataTable dt)
        {
            var groups = new List<Group>();
            foreach (DataRow dr in dt.Rows)
            {


                var group = new Models.Groups.LinkedObjectGroup();
                //check if group is not duplicate
                if (groups.Where(x => x.Id == "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(dr["Id"])).Count() == 0)
                {
                    // The duplicate check above compares full URN ids, so it depends on the same
                    // prefix being used here.
                    group.Id = "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(dr["Id"]);
                    group.DisplayName = Convert.ToString(dr["displayName"]);
                    group.Meta.ResourceType = Convert.ToString(dr["Meta.resourceType"]);
                    // Missing timestamps from the left join arrive as DBNull and become null.
                    // Present ones are labelled UTC without conversion.
                    group.Meta.Created = dr["Meta.created"] != DBNull.Value ? DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.created"]), DateTimeKind.Utc) : null;
                    group.Meta.LastModified = dr["Meta.lastModified"] != DBNull.Value ? DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.lastModified"]), DateTimeKind.Utc) : null;
                    group.Meta.Location = new Uri(CreateRefField(Convert.ToString(dr["Meta.location"]), "urn:ietf:params:scim:schemas:core:2.0:Group"));
                    group.Meta.Version = Convert.ToString(dr["Meta.version"]);
                    group.Members = new List<Member>();
                    //Filter Member from Datatable
                    var rowMembers = dt.Select("Members.GroupId='" + dr["Id"] + "'");
                    // Member rows are found with a DataTable.Select expression on the group's Id.
                    // A group with no members has DBNull in that column, so nothing matches and
                    // its list stays empty.
                    foreach (var member in rowMembers)
                    {
                        var m = new Member();
                        // The raw user id gets the enterprise User URN. A user that appears in
                        // several joined rows, one per linked-object row, is added only once.
                        m.Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(member["Members.Value"]);
                        m.Display = Convert.ToString(member["Members.Display"]);
                        m.Ref = new Uri(CreateRefField(Convert.ToString(member["Members.Ref"]), "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User"));

                        //check duplication
                        if (group.Members.FirstOrDefault(x => x.Value == m.Value) == null)
                        {
                            group.Members.Add(m);
                        }
                    }
                    var rowLinkedObj = dt.Select("LinkedObject.GroupId='" + dr["Id"] + "'");
                    if (rowLinkedObj.Any())
                    {
                        var linkedGroupObject = new Models.Groups.LinkedObjectGroup();
                        foreach (var linkedObj in rowLinkedObj)
                        {
                            // linkedGroupObject ends up as the group itself, with LinkGroup set
                            // from the last matching row.
                            linkedGroupObject = group;
                            linkedGroupObject.LinkGroup.source = Convert.ToString(linkedObj["LinkedObject.source"]);
                            linkedGroupObject.LinkGroup.nativeIdentifier = Convert.ToString(linkedObj["LinkedObject.nativeIdentifier"]);

                        }
                        groups.Add(linkedGroupObject);
                    }
                    else
                    {
                        groups.Add(group);
                    }
                }

            }
            return groups;
        }

        /// <summary>
        /// Chooses which attributes to output. Requested attributes replace the defaults, excluded
        /// ones are removed along with their sub-attributes, and meta. prefixes are stripped before
        /// JsonHelper.SerializeToMinimalJson shapes the JSON.
        /// </summary>
        [NonAction()]
        public JToken IncludeAndExcludeFields(string data, ScimQueryOptions options)
        {
            //Assign scim attributes
            string[] defaultDisplayAttributes = new string[] { "id", "schemas", "displayname"
                , "source","nativeidentifier","meta.resourcetype","meta.created","meta.lastmodified",
            "meta.location","meta.version","members.value","members.$ref","members.display"};


            List<string> list = new List<string>(defaultDisplayAttributes);
            //Include Filter
            if (options.Attributes.Count > 0)
            {
                // Requested attributes replace the default list entirely, lowercased. For example,
                // attributes=displayName yields just displayname.
                list = options.Attributes.ConvertAll(d => d.ToLower());
            }

            //Exclude Filter
            if (options.ExcludedAttributes.Count > 0)
            {
                foreach (var item in options.ExcludedAttributes)
                {
                    // Excluding meta removes meta.created, meta.location and the other meta
                    // entries, while excluding members.display removes only that entry.
                    list.RemoveAll(x => x == item.ToLower() || x.StartsWith(item.ToLower() + "."));
                }
            }

            // Remove meta prefix
            var filteredList = new List<string>();
            foreach (var item in list)
            {
                if (item.Contains("meta."))
                {
                    // The text after the first meta. is kept, so meta.lastmodified becomes
                    // lastmodified.
                    filteredList.Add(item.Split(new string[] { "meta." }, StringSplitOptions.None)[1]);
                }
                else
                {
                    filteredList.Add(item);
                }
            }

            return JsonHelper.SerializeToMinimalJson(JToken.Parse(data), filteredList);

        }

        /// <summary>
        /// Sends the patched name back to SS as a full PUT of the group with enabled true and
        /// hasGroupOwners false. The caller checks the status.
        /// </summary>
        [NonAction()]
        public async Task<HttpResponseMessage> CreateGroupPatch(SecretServerGroupRecord ssGroup)
        {
            //Prepare body
            var body = new Dictionary<string, string>();
            body.Add("name", ssGroup.Name);
            body.Add("enabled", "true");
            body.Add("hasGroupOwners", "false");
            body.Add("id", ssGroup.ID);
            //send a request
            return await _httpClientHelper.PutURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateUpdateGroupsUrl + ssGroup.ID), body, await SSBaseUrl(), await PlatformBaseUrl());
        }

        /// <summary>
        /// Adds each listed member to the SS group in order, without collapsing duplicates. The
        /// first unresolved member or failed call ends the loop with an error, leaving earlier adds
        /// in place. Returns null when all adds succeed.
        /// </summary>
        [NonAction()]
        private async Task<dynamic> AddGroupMember(List<Member> memberList, string groupId)
        {
            foreach (var member in memberList)
            {
                var bodyGroupUser = new Dictionary<string, string>();
                var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                {
                    return await ResourceNotFound(member.Value, "The resource type does not match.");
                }
                bodyGroupUser.Add("userId", uniqueResourceUser.Id);
                var response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateUserInGroupsUrl, groupId)), body: bodyGroupUser, await SSBaseUrl(), await PlatformBaseUrl());
                if (!response.IsSuccessStatusCode)
                {
                    return await SSErrorResponse(response);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the SCIM view of an SS group record, with a URN id, meta, and members read fresh
        /// from SS. Returns OK with the JSON, or the member-read error.
        /// </summary>
        [NonAction()]
        private async Task<IActionResult> CreateSCIMGroup(SecretServerGroupRecord secretServerGroup)
        {
            var group = new Models.Groups.LinkedObjectGroup();
            group.Id = "urn:ietf:params:scim:schemas:core:2.0:Group:" + secretServerGroup.ID;
            group.DisplayName = secretServerGroup.Name;
            // ResourceType is set here, so Get and Patch responses carry it.
            group.Meta.ResourceType = "Group";
            //Setting metadata
            group.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerGroup.Created)), DateTimeKind.Utc);
            group.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerGroup.Created)), DateTimeKind.Utc);
            group.Meta.Location = new Uri(SCIMBaseUrl + "v2/groups/" + group.Id);
            group.Meta.Version = "1";
            group.Members = new List<Member>();

            // Members come from SS rather than from the record, so the response reflects
            // membership after any changes made earlier in the same request.
            var groupMembers = await GetGroupUsers(secretServerGroup.ID);
            if (groupMembers is IActionResult)
            {
                return (IActionResult)groupMembers;
            }
            group.Members = (List<Member>)groupMembers;
            return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(group))));
        }

        [NonAction()]
        private async Task<dynamic> GetGroupUsers(string groupId)
        {
            List<Member> members = new List<Member>();
            var response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_GroupsByIDUsersUrl, groupId)), await SSBaseUrl(), await PlatformBaseUrl());
            if (response.IsSuccessStatusCode)
            {
                var secretServerUserGroupsSummaryRequestResponse = JsonConvert.DeserializeObject<SecretServerUserGroupsSummaryRequestResponse>(await response.Content.ReadAsStringAsync());
                foreach (var item in secretServerUserGroupsSummaryRequestResponse.UserGroupList)
                {
                    // Example: UserId 15 gives the value
                    // urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:15 and a ref of
                    // SCIMBaseUrl + v2/users/ + that value.
                    var member = new Member() { Display = item.UserName, Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + item.UserId, Ref = new Uri(SCIMBaseUrl + "v2/users/urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + item.UserId) };
                    members.Add(member);
                }
                return members;
            }
            return await SSErrorResponse(response);
        }

        /// <summary>
        /// Deletes the current group members selected by a SCIM path. A path containing [, . or (
        /// is treated as a filter. It is translated to SQL text, stripped of members. prefixes,
        /// turned into a dynamic LINQ predicate by CreateMultivaluedObjQuery, and applied to the
        /// in-memory member list. Any other path, such as bare members, selects all current
        /// members. Returns null on success.
        /// </summary>
        [NonAction()]
        private async Task<dynamic> RemoveGroupUsers(string path, string groupId)
        {
            try
            {
                var scimFilter = new ScimFilter();
                // Translation runs before members are fetched, so if it throws, the catch answers
                // NoTarget before any SS call.
                string filterstring = scimFilter.FormatStringSQLite(path).ToString().Replace("members.", "");

                var groupUsers = await GetGroupUsers(groupId);
                if (groupUsers is IActionResult)
                {
                    return groupUsers;
                }
                List<Member> Users = (List<Member>)groupUsers;
                // An empty group returns null at once, so removing from an empty group succeeds
                // without NoTarget.
                if (Users.Count() > 0)
                {
                    if (await scimFilter.ContainsAny(path, new string[] { "[", ".", "(" }))
                    {
                        var dynamicfilter = await CreateMultivaluedObjQuery(filterstring, path);
                        if (dynamicfilter is string)
                        {
                            // System.Linq.Dynamic.Core evaluates the predicate string against
                            // Member properties. If nothing matches, the result is NoTarget for
                            // the path.
                            Users = Users.AsQueryable().Where(dynamicfilter as string).ToList();
                            if (Users.Count() == 0)
                            {
                                return await NoTarget(path, "");
                            }
                        }
                        else
                        {
                            // A non-string result from CreateMultivaluedObjQuery is an error
                            // result and is returned as is.
                            return dynamicfilter;
                        }
                    }

                    //Delete matching users
                    foreach (var member in Users)
                    {
                        // Member values are the URNs built by GetGroupUsers. Resolving them gives
                        // the SS user id for the delete URL.
                        var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                        if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                        {
                            return await ResourceNotFound(member.Value, "The resource type does not match.");
                        }
                        var response = await _httpClientHelper.DeleteURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_DeleteUserFromGroupUrl, groupId, uniqueResourceUser.Id)), await SSBaseUrl(), await PlatformBaseUrl());
                        if (!response.IsSuccessStatusCode)
                        {
                            return await SSErrorResponse(response);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from translation, predicate evaluation or the SS calls is reported
                // as NoTarget for the path.
                return await NoTarget(path, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
            return null;

        }

        /// <summary>
        /// Checks that each listed member resolves to a users resource and to an enabled,
        /// non-application SS user. Returns the first error, or null when all pass.
        /// </summary>
        [NonAction()]
        private async Task<dynamic> CheckUserActive(List<Member> memberList)
        {
            foreach (var member in memberList)
            {
                var uniqueResourceUser = UniqueResource.GetInstance(member.Value);
                if (uniqueResourceUser == null || uniqueResourceUser?.ResourceType != "users")
                {
                    return await ResourceNotFound(member.Value, "The resource type does not match.");
                }
                var response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + uniqueResourceUser.Id), await SSBaseUrl(), await PlatformBaseUrl());
                if (response.IsSuccessStatusCode)
                {
                    var secretServerUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await response.Content.ReadAsStringAsync());
                    if (!Convert.ToBoolean(secretServerUser.Enabled) || secretServerUser.IsApplicationAccount)
                    {
                        return await ResourceNotFound(member.Value, "User is disabled or application user.");
                    }
                }
                else
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(response);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Applies one attribute from a PATCH value object. The name must match a Group property,
        /// otherwise the result is InvalidValue. Only displayname changes the record; other
        /// matches, such as id, are accepted and leave it unchanged. Returns the record or the
        /// error.
        /// </summary>
        [NonAction()]
        private async Task<dynamic> FindPathSetValue(SecretServerGroupRecord secretServerGroup, string path, dynamic value)
        {
            if (!IsGroupClassFields(path))
            {
                return await InvalidValue("");
            }
            
            if (path == "displayname")
            {
                secretServerGroup.Name = value;
            }
            return secretServerGroup;
        }

        /// <summary>
        /// Handles member changes for add and replace. All users are validated first, so an invalid
        /// list changes nothing in SS. Replace then deletes the current members selected by the
        /// path, and finally every listed member is added. Returns null on success or the first
        /// error.
        /// </summary>
        [NonAction()]
        private async Task<dynamic> GroupPathOperations(List<Member> memberList, string groupId, string operation, string path)
        {
            //Validate Active Users
            object iActionResult;
            iActionResult = await CheckUserActive(memberList);
            if (iActionResult != null)
            {
                return iActionResult;
            }
            //Remove existing members
            if (operation == "replace")
            {
                // The path decides what is removed. For bare members, all current members go
                // before the new list is added.
                iActionResult = await RemoveGroupUsers(path, groupId);
                if (iActionResult != null)
                {
                    return iActionResult;
                }
            }
            //Add new members
            iActionResult = await AddGroupMember(memberList, groupId);
            if (iActionResult != null)
            {
                return iActionResult;
            }
            return null;
        }

        /// <summary>
        /// Tells whether field equals a lowercased public property name of Group. Callers pass
        /// lowercase text, so displayname matches DisplayName, while dotted or prefixed names never
        /// match.
        /// </summary>
        [NonAction()]
        private static bool IsGroupClassFields(string field)
        {
            // The public properties of Group are compared, including inherited ones.
            PropertyInfo[] properties = typeof(Group).GetProperties();

            foreach (var prop in properties)
            {
                if (prop.Name.ToLower() == field)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
