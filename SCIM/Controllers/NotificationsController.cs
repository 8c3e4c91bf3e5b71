/*
 * Gives Admin callers a GET endpoint at the controller's route that returns the result of
 * NotificationManager.GetNotifications as a 200 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Helpers;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [Authorize(Roles = "Admin")]
    [Route("[controller]")]
    public class NotificationsController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var response = await NotificationManager.GetNotifications();
            return new OkObjectResult(response);
        }
    }
}
