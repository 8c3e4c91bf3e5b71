/*
 * Exposes a GET endpoint at the controller's route, open only to callers in the Application role,
 * that returns the result of LogManager.GetLogs as a 200 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Helpers;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [Authorize(Roles = "Application")]
    [Route("[controller]")]
    public class LogsController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var response = await LogManager.GetLogs();
            return Ok(response);
        }
    }
}
