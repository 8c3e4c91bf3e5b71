using System.Net;
using Microsoft.AspNetCore.Http;

namespace SCIM.Helpers
{
    /// <summary>
    /// The HttpContext of the current request, for code that has no controller at hand; fed by Startup.
    /// </summary>
    public static class HttpContextHelper
    {
        private static IHttpContextAccessor _httpContextAccessor;

        public static void Configure(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public static HttpContext Current => _httpContextAccessor?.HttpContext;

        /// <summary>
        /// True when the request comes from this machine (loopback, or the local address itself;
        /// an in-process request has no addresses at all).
        /// </summary>
        public static bool IsLocal(HttpRequest request)
        {
            var connection = request.HttpContext.Connection;
            if (connection.RemoteIpAddress == null)
                return connection.LocalIpAddress == null;
            if (IPAddress.IsLoopback(connection.RemoteIpAddress))
                return true;
            return connection.RemoteIpAddress.Equals(connection.LocalIpAddress);
        }
    }
}
