/*
 * Converts any unhandled exception from an MVC action into a fixed 500 response after logging it,
 * so the caller gets a generic body and reason phrase instead of exception details. Setting
 * ExceptionHandled stops the framework from rethrowing.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;
using SCIM.Helpers;

namespace SCIM.Extensions
{
    public class ExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            string message = string.Empty;
            // Only one level deep: an inner exception's message replaces the outer one, but the
            // logged stack trace is still the outer exception's.
            if (context.Exception.InnerException == null)
            {
                message = context.Exception.Message;
            }
            else
            {
                message = context.Exception.InnerException.Message;
            }
            LogManager.Add("Message: " + message + ", StackTrace: " + context.Exception.StackTrace, HttpStatusCode.InternalServerError, null);
            ObjectResult apiResponse = new ObjectResult("An unhandled exception was thrown by service.");            
            apiResponse.StatusCode = 500;
            context.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = "Internal Server Error.Please Contact your Administrator.";            
            context.Result = apiResponse;
            context.ExceptionHandled = true;
            return;
        }
    }
}
