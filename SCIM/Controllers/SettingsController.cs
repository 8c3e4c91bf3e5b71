/*
 * Exposes application settings to Admin-role users: GET returns the stored settings with
 * NonExpiringAccessTokens blanked, and POST stores new settings through ConfigManager.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Extensions;
using SCIM.Models;
using System.Threading.Tasks;

namespace SCIM.Controllers
{

    [Log]
    [Authorize(Roles = "Admin")]
    [Route("[controller]")]
    public class SettingsController : Controller
    {
        readonly ConfigManager _configManager;
        public SettingsController(ConfigManager configManager)
        {
            _configManager = configManager;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var config = await _configManager.GetSettings();
            // Blanks the non-expiring tokens so they never appear in the response body.
            config.NonExpiringAccessTokens = null;
            return new OkObjectResult(config);
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] AppSettings settings)
        {
            // AddSettings returns null on failure, which becomes a 400 that echoes the submitted
            // settings back; otherwise the stored result is returned with 201.
            var config = await _configManager.AddSettings(settings);
            if (config != null)
            {
                ObjectResult objectResult = new ObjectResult(config);
                objectResult.StatusCode = (int)System.Net.HttpStatusCode.Created;
                return objectResult;
            }
            else
            {
                return new BadRequestObjectResult(settings);
            }
        }
    }
}
