/*
 * Enables request body buffering when verbose logging is on, then passes the request on, so
 * LogAttribute can rewind and reread a body already consumed by model binding. It has to run
 * before MVC in the pipeline for that to work.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace SCIM.Extensions
{
public class RequestBufferingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ConfigManager _configManager;

        public RequestBufferingMiddleware(RequestDelegate next, ConfigManager configManager)
        {
            _next = next;
            _configManager= configManager;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (_configManager.Is_Verbose_Logging)
            {
                // Allow multiple reading of the request body
                context.Request.EnableBuffering();
            }
            await _next(context);
        }
    }
}
