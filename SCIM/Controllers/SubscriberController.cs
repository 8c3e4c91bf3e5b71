/*
 * Exposes admin-only HTTP endpoints to list, fetch, create, update and delete subscribers, with
 * storage handled by SecretServerManager. The manager's read and write calls return either a
 * subscriber result or an SSErrorType, and every action turns an SSErrorType into a 400 response.
 * Create and update first check the BaseURI scheme against configuration through IsHttps, then
 * check name uniqueness through CheckSubscriber, and only after both pass call the manager.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SecretServer.Model;
using System.Net;

namespace SCIM.Controllers
{
    [Log]
    [Route("Subscriber")]
    [ApiController]
    [Authorize(Roles = "Admin")]
    public class SubscriberController : Controller
    {
        private readonly SecretServerManager _ssManager;
        private readonly ConfigManager _configManager;

        public SubscriberController(
            SecretServerManager ssManager,
            ConfigManager configManager)

        {
            _ssManager = ssManager;
            _configManager = configManager;
        }

        [HttpGet]
        public async Task<IActionResult> Get(string serverUrl)
        {
            // The cast below assumes any result that is not an SSErrorType is a List<Subscriber>;
            // any other type would throw InvalidCastException.
            object response = await _ssManager.GetSubscribers(serverUrl);
            if (response is SSErrorType)
                return new BadRequestObjectResult(response);

            return new OkObjectResult((List<Subscriber>)response);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> Get(int id, string serverUrl)
        {
            // A single subscriber is found by fetching the whole list for serverUrl and filtering
            // it in memory; no matching Id gives a 404.
            object response = await _ssManager.GetSubscribers(serverUrl);
            if (response is SSErrorType)
                return new BadRequestObjectResult(response);

            List<Subscriber> subscribers = (List<Subscriber>)response;

            var subscriber = subscribers.Find(u => u.Id == id);
            if (subscriber != null)
                return new OkObjectResult(subscriber);

            return new NotFoundObjectResult("Subscriber" + id.ToString());
        }


        [HttpPost]
        public async Task<IActionResult> Post([FromBody] Subscriber subscriber)
        {
            if (ModelState.IsValid)
            {
                // The scheme check runs before the uniqueness check, so a rejected URL never
                // triggers a subscriber fetch.
                var isHttpResponse = await IsHttps(subscriber.BaseURI);
                if (isHttpResponse != null)
                    return new BadRequestObjectResult(isHttpResponse);

                var responseSub = await CheckSubscriber(subscriber);
                if (responseSub != null)
                {
                    await LogManager.Add(responseSub.Message, HttpStatusCode.BadRequest);
                    return new BadRequestObjectResult(responseSub);
                }

                object response = await _ssManager.AddSubscriber(subscriber);

                if (response is SSErrorType)
                    return new BadRequestObjectResult(response);

                return new ObjectResult((Subscriber)response)
                {
                    StatusCode = (int)HttpStatusCode.Created
                };
            }
            else
            {
                return new BadRequestObjectResult(subscriber);
            }
        }


        [HttpPut("{id}")]
        public async Task<IActionResult> Put(int id, [FromBody] Subscriber subscriber)
        {
            var isHttpResponse = await IsHttps(subscriber.BaseURI);
            if (isHttpResponse != null)
                return new BadRequestObjectResult(isHttpResponse);

            // The Id from the route replaces any Id in the body, so CheckSubscriber skips this
            // subscriber when comparing names. For example, saving id 5 under its current name is
            // not a conflict.
            subscriber.Id = id;
            var responseSub = await CheckSubscriber(subscriber);
            if (responseSub != null)
            {
                await LogManager.Add(responseSub.Message, HttpStatusCode.BadRequest);
                return new BadRequestObjectResult(responseSub);
            }

            object response = await _ssManager.UpdateSubscriber(id, subscriber);

            if (response is SSErrorType)
                return new BadRequestObjectResult(response);

            // An update also answers 201 Created, the same status as Post.
            return new ObjectResult((Subscriber)response)
            {
                StatusCode = (int)HttpStatusCode.Created
            };

        }


        [HttpDelete("{id}")]
        [Produces("application/json")]
        public async Task<IActionResult> Delete(string id, string serverUrl)
        {
            // RemoveSubscriber yields only a bool, so the reason for a failure is not returned,
            // and the 400 body is just the status code value.
            var response = await _ssManager.RemoveSubscriber(id, serverUrl);
            if (response)
            {
                return new OkObjectResult("Subscriber Deleted Successfully");
            }

            return new BadRequestObjectResult(HttpStatusCode.BadRequest);
        }


        [NonAction]
        public async Task<SSErrorType?> IsHttps(string url)
        {
            try
            {
                var uriResult = new Uri(url);
                // Only the http scheme is refused, and only when Allow_Endpoint_HTTP is false;
                // https and any other scheme pass.
                if (!_configManager.Allow_Endpoint_HTTP && uriResult.Scheme.ToLower() == "http")
                {
                    await LogManager.Add(SSErrorType.Endpoint_Requires_HTTPS.Message, HttpStatusCode.MethodNotAllowed);
                    return await Task.FromResult<SSErrorType>(SSErrorType.Endpoint_Requires_HTTPS);
                }
                return null;


            }
            catch (Exception)
            {
                // The Uri constructor throws on null, empty or relative strings, and every such
                // exception maps to Invalid_Url without being logged.
                return await Task.FromResult<SSErrorType>(SSErrorType.Invalid_Url);
            }
        }

        [NonAction]
        public async Task<SSErrorType?> CheckSubscriber(Subscriber subscriber)
        {
            // The subscriber's own ServerUrl chooses which server's list the name is checked
            // against.
            object response = await _ssManager.GetSubscribers(subscriber.ServerUrl);
            if (response is SSErrorType)
                return (SSErrorType)response;

            var existingSubscribers = (List<Subscriber>)response;
            // Names are compared case-insensitively, and an entry whose Id equals the incoming Id
            // is skipped. For example, with an existing "Alpha" of id 3, a new "alpha" with id 0
            // conflicts, while an update of id 3 to "ALPHA" does not.
            bool isSubscriber = existingSubscribers.Any(x => x.Name.ToLower() == subscriber.Name.ToLower() &&
            x.Id != Convert.ToInt32(subscriber.Id));



            if (isSubscriber)
                return await Task.FromResult<SSErrorType>(SSErrorType.Endpoint_Uniqueness);
            return null;

        }
    }
}
