using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SCIM.Controllers
{
    [Route("v2/SCIMConnectorSync")]
    [AllowAnonymous]
    [Log]
    public class SCIMConnectorSyncController : BaseController
    {
        private readonly HTTPClientHelper _httpClientHelper;
        public SCIMConnectorSyncController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
        }

        [HttpPost]
        [Route("SyncSCIMUsers")]
        public async Task<IActionResult> SyncSCIMUsers([FromBody] SCIMConnectorSync syncModel)
        {
            var result = new Response();
            try
            {

            }
            catch (Exception ex)
            {
                _logger.ZLogError(ex, $"There was a problem trying to sync SCIM users from one connector to another");
            }
            return Ok(result);
        }

    }
}
