/*
 * Exposes a GET endpoint at the controller's route that runs Utility.CheckUpdates synchronously
 * and answers 200 with no body once that call returns.
 */
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using System.Net.Http;
using System.Net;
using SCIM.Scheduler;

namespace SCIM.Controllers
{
    [Route("[controller]")]
    public class CheckUpdatesController : Controller
    {
        [HttpGet]
        public IActionResult GET()
        {            
            Utility u = new Utility();
            u.CheckUpdates();
            return Request.CreateResponse(HttpStatusCode.OK);
        }
    }
}
