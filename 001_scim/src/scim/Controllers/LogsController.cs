using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Helpers;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [Authorize(Roles = "Application")]
    public class LogsController : Controller
    {
        public async Task<IActionResult> Get()
        {
            var response = await LogManager.GetLogs();
            return Ok(response);
        }
    }
}
