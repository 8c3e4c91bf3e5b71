/*
 * Runs a SCIM bulk request by executing each listed operation in order against the per-resource
 * controllers and returning one result entry per operation. Bulk checks the limits, picks a
 * controller from the second path segment, deserializes the operation data and calls BulkRequest.
 * BulkRequest dispatches by HTTP method through a table keyed by controller type and writes
 * status, location, version and error bodies into the shared entry. exitProcess then charges a
 * failure budget that can end the loop early. ResolveBulkId lets group members refer to resources
 * created by earlier operations in the same batch through their bulk ids.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using scim;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.PrivilegedData;
using SCIM.Models.Containers;
using SCIM.Models.ContainerPermissions;
using SCIM.ErrorHandling;
using SCIM.Models.Users;
using SCIMConnector.Models.Patch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    /// <summary>
    /// Every action is served under v2/bulk, needs a caller in the Application role, and runs
    /// SSTokenFilter, which is resolved from dependency injection for each request.
    /// </summary>
    [Route("v2/bulk")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log]
    public class BulkController : BaseController
    {
        #region Fields

        /// <summary>
        /// Holds the bulk limits that Bulk checks before running anything: the maximum operation
        /// count and the maximum payload size.
        /// </summary>
        private readonly ConfigManager _configManager;

        #endregion Fields

        #region constructors

        /// <summary>
        /// The same ConfigManager goes to the base controller and is also kept here, so Bulk can
        /// read the limits directly.
        /// </summary>
        public BulkController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _configManager = configManager;
        }

        #endregion constructors

        #region Methods

        /// <summary>
        /// Only POST reaches this action, and the whole batch arrives as one body bound to
        /// BulkRequest.
        /// </summary>
        [AcceptVerbs("POST")]
        public async Task<IActionResult> Bulk([FromBody] BulkRequest bulkRequests)
        {
            // Collects the entries produced so far. ResolveBulkId searches this list, so it only
            // sees operations that ran before the current one.
            BulkResponse bulkResponse = new BulkResponse();
            List<BulkResponseOperation> responseListOperation = new List<BulkResponseOperation>();

            // Null means the body could not be bound to BulkRequest at all. That is reported as a
            // schema error before any operation runs.
            if (bulkRequests == null)
            {
                return await InvalidSchema();
            }

            // A missing list and an empty list are rejected in the same way, naming the Operations
            // field.
            if (bulkRequests.Operations is null || bulkRequests.Operations.Count() == 0)
            {
                return await ObjectNotNull("Operations");
            }
            // Both limits are checked before the loop, so a rejected batch leaves no side effects.
            // For example, with BULK_MAX_OPERATIONS set to 1000, a batch of 1001 operations is
            // refused as a whole.
            if ((bulkRequests.Operations.Count() > _configManager.BULK_MAX_OPERATIONS))
            {
                return this.BULKErrorResponseOperation();
            }

            // ContentLength is nullable. When the header is absent, the lifted comparison is false
            // and the size check is skipped.
            if (Request.Headers.ContentLength > _configManager.BULK_MAX_PAYLOAD)
            {
                return this.BULKErrorResponsePayload();
            }

            // exitProcess sets exitLoop, and the loop checks it only after the current entry has
            // been added, so the operation that triggers the stop is still reported.
            bool exitLoop = false;
            // FailOnErrors is a budget of failed operations, and null or 0 falls back to 5. For
            // example, FailOnErrors of 2 stops the batch right after the second operation whose
            // status is 400 or higher.
            int? failOperationCount = bulkRequests.FailOnErrors;
            if (!failOperationCount.HasValue || failOperationCount == 0)
            {
                failOperationCount = 5;
            }

            // Operations run one at a time in request order. Each one is awaited before the next
            // starts, which ResolveBulkId relies on when it looks up earlier results.
            foreach (BulkRequestOperation bulkRequestOperation in bulkRequests.Operations)
            {
                BulkResponseOperation responseOperation = new BulkResponseOperation();
                // The method is upper-cased here for the PATCH branches and for exitProcess.
                // BulkRequest lower-cases its own copy taken from the request.
                responseOperation.Method = bulkRequestOperation.Method.ToUpper();
                // An operation without a path ends the whole batch with a 400 that carries that
                // operation. The entries of operations already executed are not returned.
                if (!string.IsNullOrEmpty(bulkRequestOperation.Path))
                {
                    // Lower-casing makes the match case-insensitive. For example,
                    // "/Users/2819c223" splits into "", "users" and "2819c223", so index 1 picks
                    // the resource type and index 2, read by BulkRequest, is the id.
                    string[] path = bulkRequestOperation.Path.ToLower().Split("/");
                    // Target controllers come from the request's service provider rather than
                    // being constructed here, so each gets its own registered dependencies.
                    var services = Request.HttpContext.RequestServices;
                    switch (path[1])
                    {
                        case "users":
                            // Sharing this controller's ControllerContext gives the nested
                            // controller the same HttpContext, user and request data, so its
                            // actions run as if called directly.
                            var userController = services.GetRequiredService<UsersController>();
                            userController.ControllerContext = ControllerContext;
                            // Only a JSON object is deserialized. Any other Data, or none, sends a
                            // null model, which BulkRequest rejects for post, put and patch but
                            // not for delete.
                            if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                            {
                                // PATCH bodies use the patch-request model, and every other method
                                // gets the user model.
                                if (responseOperation.Method == "PATCH")
                                {
                                    PatchRequest data = JsonConvert.DeserializeObject<PatchRequest>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PatchRequest>(userController, bulkRequestOperation, responseOperation, path, data);
                                }
                                else
                                {
                                    EnterpriseUserExtension data = JsonConvert.DeserializeObject<EnterpriseUserExtension>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<EnterpriseUserExtension>(userController, bulkRequestOperation, responseOperation, path, data);
                                }
                            }
                            else
                            {
                                // The model type still has to be named so BulkRequest can build
                                // its typed dispatch table, even though the value passed is null.
                                await this.BulkRequest<EnterpriseUserExtension>(userController, bulkRequestOperation, responseOperation, path, null);
                            }
                            // Charges the failure budget from the status that BulkRequest wrote
                            // into responseOperation.
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        case "groups":
                            // Same flow as users, with the group model and bulk id resolution for
                            // members.
                            var groupController = services.GetRequiredService<GroupsController>();
                            groupController.ControllerContext = ControllerContext;
                            if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                            {
                                if (responseOperation.Method == "PATCH")
                                {
                                    PatchRequest data = JsonConvert.DeserializeObject<PatchRequest>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PatchRequest>(groupController, bulkRequestOperation, responseOperation, path, data);
                                }
                                else
                                {
                                    Group data = JsonConvert.DeserializeObject<Group>(bulkRequestOperation.Data.ToString());
                                    // Members given as "bulkId:..." are replaced with ids produced
                                    // by earlier POSTs in this batch before the group is sent on.
                                    Group bulkMemberData = ResolveBulkId(data, responseListOperation);
                                    await this.BulkRequest<Group>(groupController, bulkRequestOperation, responseOperation, path, bulkMemberData);
                                }
                            }
                            else
                            {
                                await this.BulkRequest<Group>(groupController, bulkRequestOperation, responseOperation, path, null);
                            }
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        case "privilegeddata":
                            var privilegedDataController = services.GetRequiredService<PrivilegedDataController>();
                            privilegedDataController.ControllerContext = ControllerContext;
                            // This case converts Data with ToObject without checking for a JSON
                            // object and without a PATCH branch. A null Data gives a null model
                            // through the null-conditional.
                            await this.BulkRequest<PrivilegedDataExtension>(privilegedDataController, bulkRequestOperation, responseOperation, path, bulkRequestOperation.Data?.ToObject<PrivilegedDataExtension>());
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        case "privilegeddatapermissions":
                            // Same pattern as users: PATCH gets the patch model, and other methods
                            // get the permission model.
                            var privilegedDataPermissionsController = services.GetRequiredService<PrivilegedDataPermissionsController>();
                            privilegedDataPermissionsController.ControllerContext = ControllerContext;
                            if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                            {
                                if (responseOperation.Method == "PATCH")
                                {
                                    PatchRequest data = JsonConvert.DeserializeObject<PatchRequest>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PatchRequest>(privilegedDataPermissionsController, bulkRequestOperation, responseOperation, path, data);
                                }
                                else
                                {
                                    PrivilegedDataPermission data = JsonConvert.DeserializeObject<PrivilegedDataPermission>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PrivilegedDataPermission>(privilegedDataPermissionsController, bulkRequestOperation, responseOperation, path, data);
                                }
                            }
                            else
                            {
                                await this.BulkRequest<PrivilegedDataPermission>(privilegedDataPermissionsController, bulkRequestOperation, responseOperation, path, null);
                            }
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        case "containerpermissions":
                            var containerPermissionController = services.GetRequiredService<ContainerPermissionsController>();
                            containerPermissionController.ControllerContext = ControllerContext;
                            if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                            {
                                if (responseOperation.Method == "PATCH")
                                {
                                    PatchRequest data = JsonConvert.DeserializeObject<PatchRequest>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PatchRequest>(containerPermissionController, bulkRequestOperation, responseOperation, path, data);
                                }
                                else
                                {
                                    ContainerPermission data = JsonConvert.DeserializeObject<ContainerPermission>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<ContainerPermission>(containerPermissionController, bulkRequestOperation, responseOperation, path, data);
                                }
                            }
                            else
                            {
                                await this.BulkRequest<ContainerPermission>(containerPermissionController, bulkRequestOperation, responseOperation, path, null);
                            }
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        // The plural "containerspermissions" is a separate segment from
                        // "containerpermissions" above and goes to its own controller, although
                        // both take the ContainerPermission model.
                        case "containerspermissions":
                            var containerspermissionsController = services.GetRequiredService<ContainersPermissionsController>();
                            containerspermissionsController.ControllerContext = ControllerContext;
                            if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                            {
                                if (responseOperation.Method == "PATCH")
                                {
                                    PatchRequest data = JsonConvert.DeserializeObject<PatchRequest>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PatchRequest>(containerspermissionsController, bulkRequestOperation, responseOperation, path, data);
                                }
                                else
                                {
                                    ContainerPermission data = JsonConvert.DeserializeObject<ContainerPermission>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<ContainerPermission>(containerspermissionsController, bulkRequestOperation, responseOperation, path, data);
                                }
                            }
                            else
                            {
                                await this.BulkRequest<ContainerPermission>(containerspermissionsController, bulkRequestOperation, responseOperation, path, null);
                            }
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        case "containers":
                            // Same pattern with the container model.
                            var containerController = services.GetRequiredService<ContainersController>();
                            containerController.ControllerContext = ControllerContext;
                            if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                            {
                                if (responseOperation.Method == "PATCH")
                                {
                                    PatchRequest data = JsonConvert.DeserializeObject<PatchRequest>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<PatchRequest>(containerController, bulkRequestOperation, responseOperation, path, data);
                                }
                                else
                                {
                                    Container data = JsonConvert.DeserializeObject<Container>(bulkRequestOperation.Data.ToString());
                                    await this.BulkRequest<Container>(containerController, bulkRequestOperation, responseOperation, path, data);
                                }
                            }
                            else
                            {
                                await this.BulkRequest<Container>(containerController, bulkRequestOperation, responseOperation, path, null);
                            }
                            exitProcess(responseOperation, path, ref exitLoop, ref failOperationCount);
                            break;

                        // An unknown resource type runs nothing and skips exitProcess. Its entry
                        // is still added with only Method set by this loop, and it does not count
                        // against the failure budget.
                        default:
                            break;
                    }
                }
                else
                {
                    return new BadRequestObjectResult(bulkRequestOperation);
                }

                responseListOperation.Add(responseOperation);
                if (exitLoop)
                {
                    break;
                }
            }
            // The outer response is 200 whenever the loop completes. Each operation's own outcome
            // is carried in its Status and Response.
            bulkResponse.Operations = responseListOperation;
            return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(bulkResponse))));
        }

        /// <summary>
        /// NonAction keeps this public helper from being routed as an action.
        /// </summary>
        [NonAction]
        public Group ResolveBulkId(Group group, List<BulkResponseOperation> responseListOperation)
        {
            // A null group, or a group without members, is returned unchanged.
            if (group?.Members != null)
            {
                foreach (var member in group.Members)
                {
                    // Only values with the "bulkId:" prefix are rewritten, and plain ids pass
                    // through as they are.
                    if (member.Value.StartsWith("bulkId:"))
                    {
                        // For example, "bulkId:qwerty" yields "qwerty". A bare "bulkId:" yields an
                        // empty string and is skipped.
                        var bulkId = member.Value.Split(':')[1];
                        if (!string.IsNullOrEmpty(bulkId))
                        {
                            // Matches the BulkId that BulkRequest copied onto an earlier entry,
                            // and Find returns the first such entry. On a 201 POST, that entry's
                            // Value holds the new resource id. When nothing matches, the member
                            // keeps its "bulkId:" value.
                            BulkResponseOperation response = responseListOperation.Find(x => (x.BulkId == bulkId));
                            if (response != null)
                            {
                                // Members are changed in place on the deserialized group, which is
                                // also the object returned.
                                member.Value = response.Value;
                            }
                        }
                    }
                }
            }
            return group;
        }

        /// <summary>
        /// Runs one operation against the given controller and records its outcome in
        /// responseOperation. T is the model type the caller deserialized, and requestData may be
        /// omitted or null.
        /// </summary>
        public async Task<IActionResult> BulkRequest<T>(object controller, BulkRequestOperation bulkRequestOperation, BulkResponseOperation responseOperation, string[] path, [Optional] T requestData)
        {
            // Set in advance, so any early return or unhandled case leaves the entry marked 400
            // for exitProcess to count.
            responseOperation.Status = HttpStatusCode.BadRequest;
            // "get" passes this check, but neither the dispatch table nor the switch handles it,
            // so a GET ends in the default branch with status still 400.
            var methods = new List<string>() { "post", "get", "put", "patch", "delete" };
            var method = bulkRequestOperation.Method.ToLower();
            if (!methods.Contains(method))
            {
                return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Invalid Request Method"));
            }

            // Dispatch table keyed first by the controller's runtime type, then by lower-case
            // method. It is rebuilt on each call because its delegate signature depends on T. Each
            // lambda casts the payload with "as", so a payload of another type reaches the action
            // as null. PrivilegedDataController has no patch entry, so a PATCH to it fails the
            // lookup below.
            var controllerMethods = new Dictionary<Type, Dictionary<string, Func<object, string, T, Task<IActionResult>>>>
                {
                    {
                        typeof(UsersController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((UsersController)c).Post(r as EnterpriseUserExtension) },
                            { "put", async (c, i, r) => await ((UsersController)c).Put(i, r as EnterpriseUserExtension) },
                            { "patch", async (c, i, r) => await ((UsersController)c).Patch(i, r as PatchRequest) },
                            { "delete", async (c, i, r) => await ((UsersController)c).Delete(i) },
                        }
                    },
                    {
                        typeof(GroupsController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((GroupsController)c).Post(r as Group) },
                            { "put", async (c, i, r) => await ((GroupsController)c).Put(i, r as Group) },
                            { "patch", async (c, i, r) => await ((GroupsController)c).Patch(i, r as PatchRequest) },
                            { "delete", async (c, i, r) => await ((GroupsController)c).Delete(i) },
                        }
                    },
                    {
                        typeof(ContainersController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((ContainersController)c).Post(r as Container) },
                            { "put", async (c, i, r) => await ((ContainersController)c).Put(i, r as Container) },
                            { "patch", async (c, i, r) => await ((ContainersController)c).Patch(i, r as PatchRequest) },
                            { "delete", async (c, i, r) => await ((ContainersController)c).Delete(i) },
                        }
                    }
                    ,
                    {
                        typeof(PrivilegedDataController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((PrivilegedDataController)c).Post(r as PrivilegedDataExtension) },
                            { "put", async (c, i, r) => await ((PrivilegedDataController)c).Put(i, r as PrivilegedDataExtension) },
                            { "delete", async (c, i, r) => await ((PrivilegedDataController)c).Delete(i) },
                        }
                    }
                    ,
                    {
                        typeof(ContainerPermissionsController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((ContainerPermissionsController)c).Post(r as ContainerPermission) },
                            { "put", async (c, i, r) => await ((ContainerPermissionsController)c).Put(i,r as ContainerPermission ) },
                            { "patch", async (c, i, r) => await ((ContainerPermissionsController)c).Patch(i,r as PatchRequest ) },
                            { "delete", async (c, i, r) => await ((ContainerPermissionsController)c).Delete(i) },
                        }
                    }
                    ,
                    {
                        typeof(ContainersPermissionsController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((ContainersPermissionsController)c).Post(r as ContainerPermission) },
                            { "put", async (c, i, r) => await ((ContainersPermissionsController)c).Put(i, r as ContainerPermission) },
                            { "patch", async (c, i, r) => await ((ContainersPermissionsController)c).Patch(i, r as PatchRequest) },
                            { "delete", async (c, i, r) => await ((ContainersPermissionsController)c).Delete(i) },
                        }
                    }
                    ,
                    {
                        typeof(PrivilegedDataPermissionsController),
                        new Dictionary<string, Func<object, string, T, Task<IActionResult>>>
                        {
                            { "post", async (c, i, r) => await ((PrivilegedDataPermissionsController)c).Post(r as PrivilegedDataPermission) },
                            { "put", async (c, i, r) => await ((PrivilegedDataPermissionsController)c).Put(i, r as PrivilegedDataPermission) },
                            { "patch", async (c, i, r) => await ((PrivilegedDataPermissionsController)c).Patch(i, r as PatchRequest) },
                            { "delete", async (c, i, r) => await ((PrivilegedDataPermissionsController)c).Delete(i) },
                        }
                    }
                };

            switch (method)
            {
                case "post":
                    // POST needs a JSON object body. Otherwise the operation itself is returned as
                    // a 400 result.
                    if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                    {
                        var data = requestData;
                        var controllerType = controller.GetType();
                        // Reflection only confirms that the controller has a public Post method.
                        // The call itself goes through the table.
                        var postMethod = controllerType.GetMethod("Post");

                        if (postMethod != null)
                        {
                            if (controllerMethods.TryGetValue(controllerType, out var methodDict)
                                && methodDict.TryGetValue(method, out var action))
                            {
                                // POST creates a new resource, so an empty id is passed.
                                var actionResult = await action(controller, "", data);
                                // A result that is not an ObjectResult, such as a bare status
                                // code, makes objectResult null and ends in the 400 branch.
                                var objectResult = actionResult as ObjectResult;
                                if (objectResult != null)
                                {
                                    var json = JsonConvert.SerializeObject(objectResult.Value);
                                    // The body is round-tripped through JSON into T so its id and
                                    // meta can be read as a Resource.
                                    var response = JsonConvert.DeserializeObject<T>(json) as Resource;
                                    // Any status other than 201 is reported with the controller's
                                    // body as the operation response. BulkId is echoed on both
                                    // branches.
                                    if (objectResult.StatusCode != (int)HttpStatusCode.Created)
                                    {
                                        responseOperation.BulkId = bulkRequestOperation.BulkId;
                                        responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                        responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                    }
                                    else
                                    {
                                        // On 201, the location, version and new id are recorded.
                                        // Value is what ResolveBulkId later substitutes for a
                                        // "bulkId:" member reference.
                                        responseOperation.Location = response.Meta?.Location;
                                        responseOperation.Version = response.Meta?.Version?.ToString();
                                        responseOperation.BulkId = bulkRequestOperation.BulkId;
                                        responseOperation.Value = response.Id;
                                        responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                    }
                                }
                                else
                                {
                                    return new BadRequestObjectResult(objectResult);
                                }
                            }
                            else
                            {
                                return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Invalid Request Method or controller"));
                            }
                        }
                        else
                        {
                            return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Method 'Post' not found"));
                        }
                    }
                    else
                    {
                        return new BadRequestObjectResult(bulkRequestOperation);
                    }
                    break;

                case "put":
                    // PUT without an id segment leaves the switch with status still 400. For
                    // example, "/users" splits into only two segments.
                    if (path.Count() > 2 && !string.IsNullOrEmpty(path[2]))
                    {
                        if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                        {
                            var data = requestData;
                            var controllerType = controller.GetType();
                            var putMethod = controllerType.GetMethod("Put");

                            if (putMethod != null)
                            {
                                // Looks up the id from the path. The found resource's ResourceType
                                // must equal the lower-cased type segment, so an id of one type
                                // used under another path counts as not found.
                                UniqueResource resource = UniqueResource.GetInstance(path[2]);
                                if (resource == null || resource?.ResourceType != path[1])
                                {
                                    // A missing resource is recorded as 404 with the body built by
                                    // ResourceNotFound. The break leaves the switch, so the method
                                    // still returns normally.
                                    responseOperation.Status = HttpStatusCode.NotFound;
                                    var notFoundResult = await this.ResourceNotFound(path[2], "");
                                    var objectResult = (ObjectResult)notFoundResult;
                                    var json = JsonConvert.SerializeObject(objectResult.Value);
                                    responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                    break;
                                }
                                if (controllerMethods.TryGetValue(controllerType, out var methodDict)
                                && methodDict.TryGetValue(method, out var action))
                                {
                                    // The id passed on is resource.Id from the lookup, not the raw
                                    // path segment.
                                    var actionResult = await action(controller, resource.Id, data);
                                    var objectResult = actionResult as ObjectResult;
                                    if (objectResult != null)
                                    {
                                        var json = JsonConvert.SerializeObject(objectResult.Value);
                                        var response = JsonConvert.DeserializeObject<T>(json) as Resource;
                                        // A non-200 result keeps the controller's body as the
                                        // operation response. A 200 result records only location
                                        // and version.
                                        if (objectResult.StatusCode != (int)HttpStatusCode.OK)
                                        {
                                            responseOperation.Location = response.Meta?.Location;
                                            responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                            responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                        }
                                        else
                                        {
                                            responseOperation.Location = response.Meta?.Location;
                                            responseOperation.Version = response?.Meta?.Version?.ToString();
                                            responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                        }
                                    }
                                    else
                                    {
                                        return new BadRequestObjectResult(objectResult);
                                    }
                                }
                                else
                                {
                                    return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Invalid Request Method or controller"));
                                }
                            }
                            else
                            {
                                return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Method 'Put' not found"));
                            }
                        }
                        else
                        {
                            return new BadRequestObjectResult(bulkRequestOperation);
                        }
                    }
                    break;

                case "patch":
                    // PATCH has the same rules as PUT: it needs an id segment, a JSON object body
                    // and a lookup whose type matches.
                    if (path.Count() > 2 && !string.IsNullOrEmpty(path[2]))
                    {
                        if (bulkRequestOperation.Data != null && bulkRequestOperation.Data is JObject)
                        {
                            var data = requestData;
                            var controllerType = controller.GetType();
                            var patchMethod = controllerType.GetMethod("Patch");

                            if (patchMethod != null)
                            {
                                UniqueResource resource = UniqueResource.GetInstance(path[2]);
                                if (resource == null || resource?.ResourceType != path[1])
                                {
                                    responseOperation.Status = HttpStatusCode.NotFound;
                                    var notFoundResult = await this.ResourceNotFound(path[2], "");
                                    var objectResult = (ObjectResult)notFoundResult;
                                    var json = JsonConvert.SerializeObject(objectResult.Value);
                                    responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                    break;
                                }
                                if (controllerMethods.TryGetValue(controllerType, out var methodDict)
                                && methodDict.TryGetValue(method, out var action))
                                {
                                    var actionResult = await action(controller, resource.Id, data);
                                    var objectResult = actionResult as ObjectResult;
                                    if (objectResult != null)
                                    {
                                        var json = JsonConvert.SerializeObject(objectResult.Value);
                                        // When T is the patch model it cannot describe the result,
                                        // so the meta block is read straight from the result JSON
                                        // instead of through T.
                                        var response = JObject.Parse(json)["meta"]?.ToObject<ResourceMetadata>();
                                        if (objectResult.StatusCode != (int)HttpStatusCode.OK)
                                        {
                                            responseOperation.Location = response?.Location;
                                            responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                            responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                        }
                                        else
                                        {
                                            responseOperation.Location = response?.Location;
                                            responseOperation.Version = response?.Version;
                                            responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                        }
                                    }
                                    else
                                    {
                                        return new BadRequestObjectResult(objectResult);
                                    }
                                }
                                else
                                {
                                    return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Invalid Request Method or controller"));
                                }
                            }
                            else
                            {
                                return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Method 'Patch' not found"));
                            }
                        }
                        else
                        {
                            return new BadRequestObjectResult(bulkRequestOperation);
                        }
                    }
                    break;

                case "delete":
                    // DELETE needs an id segment but no body.
                    if (path.Count() > 2 && !string.IsNullOrEmpty(path[2]))
                    {
                        var controllerType = controller.GetType();
                        var deleteMethod = controllerType.GetMethod("Delete");

                        if (deleteMethod != null)
                        {
                            UniqueResource resource = UniqueResource.GetInstance(path[2]);
                            if (resource == null || resource?.ResourceType != path[1])
                            {
                                responseOperation.Status = HttpStatusCode.NotFound;
                                var notFoundResult = await this.ResourceNotFound(path[2], "");
                                var objectResult = (ObjectResult)notFoundResult;
                                var json = JsonConvert.SerializeObject(objectResult.Value);
                                responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                break;
                            }
                            if (controllerMethods.TryGetValue(controllerType, out var methodDict)
                                && methodDict.TryGetValue(method, out var action))
                            {
                                // No payload is sent. default(T) is null for the reference model
                                // types used by Bulk.
                                var actionResult = await action(controller, resource.Id, default(T));
                                var objectResult = actionResult as ObjectResult;
                                // NoContentResult is not an ObjectResult, so it is wrapped as a
                                // 204 ObjectResult. That way it reaches the shared handling below
                                // instead of the null branch.
                                if (actionResult is NoContentResult)
                                {
                                    objectResult = new ObjectResult(null) { StatusCode = (int)HttpStatusCode.NoContent };
                                }
                                if (objectResult != null)
                                {
                                    // Only results other than 204 carry a body into the operation
                                    // response.
                                    if (objectResult.StatusCode != (int)HttpStatusCode.NoContent)
                                    {
                                        responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                        var json = JsonConvert.SerializeObject(objectResult.Value);
                                        responseOperation.Response = JsonConvert.DeserializeObject<JObject>(json);
                                    }
                                    else
                                    {
                                        responseOperation.Status = (HttpStatusCode)objectResult.StatusCode;
                                    }
                                }
                                else
                                {
                                    return new BadRequestObjectResult(objectResult);
                                }
                            }
                            else
                            {
                                return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Invalid Request Method or controller"));
                            }
                        }
                        else
                        {
                            return new BadRequestObjectResult(new ScimError(HttpStatusCode.BadRequest, null, "Method 'Patch' not found"));
                        }
                    }
                    break;

                default:
                    break;
            }

            // Bulk awaits this call but reads the outcome only from responseOperation, which it
            // then adds to the batch response.
            return await Task.FromResult(new OkObjectResult(responseOperation));
        }

        /// <summary>
        /// Applies the stop rules after each executed operation, updating the caller's exitLoop and
        /// failure budget through ref parameters.
        /// </summary>
        private static void exitProcess(BulkResponseOperation responseOperation, string[] path, ref bool exitLoop, ref int? failOperationCount)
        {
            // A rejected user POST whose body mentions the licensing limit stops the batch at
            // once, whatever budget remains. It returns before the budget is charged.
            if (path[1] == "users" && responseOperation.Response != null && responseOperation.Method == "POST" && responseOperation.Status == HttpStatusCode.BadRequest && responseOperation.Response.ToString().Contains("User licensing limit has been reached"))
            {
                exitLoop = true;
                return;
            }
            // Any 4xx or 5xx status uses one unit of the budget. For example, with the default
            // budget of 5, the fifth failure brings it to 0 and sets exitLoop, so that fifth entry
            // is the last one returned.
            if ((int)responseOperation.Status >= 400)
            {
                failOperationCount -= 1;
                if (failOperationCount == 0)
                {
                    exitLoop = true;
                }
            }
            return;
        }

        #endregion Methods
    }
}
