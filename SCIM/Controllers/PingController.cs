/*
 * Provides an anonymous health check at /Ping that returns 200, and when called over plain HTTP it
 * also probes whether the same URL answers over HTTPS.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using SCIM.Helpers;
using System.Net;
using System.Net.Http;

namespace SCIM.Controllers
{
    [ApiController]
    [Route("Ping")]
    public class PingController : ControllerBase
    {
        private readonly HTTPClientHelper _httpClientHelper;
        public PingController(HTTPClientHelper httpClientHelper)
        {
            _httpClientHelper = httpClientHelper;
        }

        [Produces("application/json")]
        [AllowAnonymous]
        [AcceptVerbs("GET")]
        public IActionResult GET()
        {
            var response = string.Empty;
            // A request made over HTTPS gets an empty body, because only plain HTTP requests
            // trigger the probe.
            if (Request.Scheme.ToLower() != "https")
            {
                var httpsUrl = "https" + Request.GetDisplayUrl().Substring("http".Length);
                var request = new HttpRequestMessage()
                {
                    RequestUri = new System.Uri(httpsUrl)
                };
                try
                {
                // The probe is a blocking send on the helper's client, and only a 200 reply sets
                // the note, so any other status leaves the body empty.
                var httpResponse = _httpClientHelper.Client.Send(request);
                if(httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    response = "Https supported.";
                }
                }
                catch (HttpRequestException) { } // no https on this address: answer without the note
                
            }
            return Ok(response);
        }
    }
}
