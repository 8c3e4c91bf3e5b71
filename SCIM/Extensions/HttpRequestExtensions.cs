using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace SCIM.Extensions
{
    /// <summary>
    /// Request.CreateResponse(status[, value]) of the classic Web API handlers (AppUser, CheckUpdates, HelpLink),
    /// answered as an ASP.NET Core action result.
    /// </summary>
    public static class HttpRequestExtensions
    {
        public static IActionResult CreateResponse(this HttpRequest request, HttpStatusCode status, object value = null)
        {
            // Without a value, the response is the status alone, with no body.
            if (value == null)
                return new StatusCodeResult((int)status);

            // A ModelStateDictionary is wrapped in SerializableError, so it serializes as a map
            // from field to messages.
            return new ObjectResult(value is ModelStateDictionary modelState ? new SerializableError(modelState) : value) { StatusCode = (int)status };
        }
    }
}
