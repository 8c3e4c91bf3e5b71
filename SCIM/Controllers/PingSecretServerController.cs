/*
 * Anonymous endpoint that reports whether a Secret Server base URI answers over HTTPS, replying
 * UseHTTPS if it does and NoHTTPS if not.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using SCIM.Helpers;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [ApiController]
    [Route("PingSecretServer")]
    public class PingSecretServerController : ControllerBase
    {
        [Produces("application/json")]
        [AllowAnonymous]
        [AcceptVerbs("POST")]
        public async Task<IActionResult> POST([FromBody] JObject ssEndpoint)
        {
            // The posted JSON must contain a baseURI property, because a missing one makes
            // ToString throw on the null token.
            var ssBaseUri = ConfigManager.RemoveHttp(ssEndpoint["baseURI"].ToString());
            var message = "UseHTTPS";
            var isSupported = await ConfigManager.CheckSSHttpsUrl(ssBaseUri);
            if (!isSupported)
            {
                message = "NoHTTPS";
            }
            return Ok(message);
        }
    }
}
