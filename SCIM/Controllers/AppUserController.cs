/*
 * Exposes admin-only create, read, update and delete endpoints under the "appuser" route, and each
 * one hands storage work to ConfigManager and turns the result into an HTTP status. The read
 * endpoints load the whole user list and filter it in memory. The write endpoints take a null or
 * false result from ConfigManager as failure and answer 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using SCIM.Models;

namespace SCIM.Controllers
{
    [Extensions.LogAttribute]
    [Route("appuser")]
    public class AppUserController : Controller
    {
        [Authorize(Roles = "Admin")]
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            List<AppUser> appUsers = await ConfigManager.GetAppUsers();           

            return Request.CreateResponse(HttpStatusCode.OK, appUsers);
        }

        [Authorize(Roles = "Admin")]
        [HttpGet]
        [Route("{id}")]
        public async Task<IActionResult> Get(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                List<AppUser> appUsers = await ConfigManager.GetAppUsers();

                // Ids are compared by exact, case-sensitive string equality, and if two users
                // share an id the first one in the list is returned.
                var u = appUsers.FirstOrDefault(user => user.Id == id);
                if (u != null)
                    return Request.CreateResponse(HttpStatusCode.OK, u);
                else
                    return Request.CreateResponse(HttpStatusCode.NotFound, "UserId" + id);
            }

            // This line is reached only when the id is null or empty, and the ModelState is sent
            // back as the body.
            return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
        }

        [Authorize(Roles = "Admin")]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody]AppUser user)
        {
            if (ModelState.IsValid)
            {
                // A null result from AddAppUser means the user was rejected, so the submitted user
                // is echoed back with 400 instead of 201.
                var u = await ConfigManager.AddAppUser(user);

                if (u != null)
                    return Request.CreateResponse(HttpStatusCode.Created, u);
                else
                    return Request.CreateResponse(HttpStatusCode.BadRequest, user);
            }

            return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
        }

        [Authorize(Roles = "Admin")]
        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Put(string id, [FromBody]AppUser user)
        {
            // The route id and the body are passed together, and a null result gives 400 with the
            // submitted user echoed back.
            var u = await ConfigManager.UpdateAppUser(id, user);

            if (u != null)
                return Request.CreateResponse(HttpStatusCode.OK, u);
            else
                return Request.CreateResponse(HttpStatusCode.BadRequest, user);
        }

        [Authorize(Roles = "Admin")]
        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete(string id)
        {
            bool deleted = false;

            if (id != null && id != string.Empty)
            {
                // SingleOrDefault returns null when the caller has no "UserID" claim and throws if
                // there is more than one.
                var appUserId = ((ClaimsIdentity)User.Identity).Claims.Where(c => c.Type == "UserID").Select(c => c.Value).SingleOrDefault();

                // This stops callers from deleting themselves: a matching claim gives 403 and
                // DeleteAppUser is never called. A missing claim is null, which never equals a
                // non-empty id, so the deletion goes ahead.
                if (appUserId != id)
                {
                    deleted = await ConfigManager.DeleteAppUser(id);
                }
                else
                {
                    return Request.CreateResponse(HttpStatusCode.Forbidden, "Cannot delete currently logged in user.");
                }
            }
            
            if (deleted)
            {
                return Request.CreateResponse(HttpStatusCode.OK);
            }

            // A 400 here covers both an empty id and a false result from DeleteAppUser.
            return Request.CreateResponse(HttpStatusCode.BadRequest);
        }
    }
}
