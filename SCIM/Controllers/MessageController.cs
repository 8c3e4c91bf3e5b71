/*
 * Relays messages through an injected SignalR service for Admin callers: GET asks the service to
 * connect and POST forwards the posted text through it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Models;
using SCIM.SignalR;

namespace SCIM.Controllers
{
    [Route("api/message")]
    [Authorize(Roles="Admin")]
	public class MessageController : Controller
    {
        private readonly ISignalRService _signalRService;
        public MessageController(ISignalRService signalRService)
        {
            _signalRService = signalRService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // GET always returns 200 with no body, so the outcome of the connection attempt does
            // not show in the response.
            _signalRService.ConnectToSignalR();
            return Ok();
        }

        [HttpPost]
        public IActionResult Post([FromBody] MessageModel cm)
        {
            // Only the Message string of the posted model is forwarded.
            _signalRService.Send(cm.Message);
            return Ok();
        }


        public class MessageModel
        {
            public string Message { get; set; }
        }
    }
}
