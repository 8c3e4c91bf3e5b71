/*
 * Answers GET requests that carry an id segment under the controller's route with 200 and an empty
 * string body, whatever the id is.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using System.Net;
using System.Net.Http;

using SCIM.Models;

namespace SCIM.Controllers
{
    [Route("[controller]")]
    public class HelpLinkController : Controller
    {
        [HttpGet("{id}")]
        public async Task<IActionResult> Get(string id)
        {
            return Request.CreateResponse(HttpStatusCode.OK, "");
        }
    }
}
