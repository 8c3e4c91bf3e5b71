/*
 * Attribute that supplies a CORS policy allowing any method and header, but only origins taken
 * from configured subscribers.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http.Cors;

namespace SCIM.Providers
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class SSICorsPolicy : Attribute, ICorsPolicyProvider
    {
        private CorsPolicy _policy;

        public SSICorsPolicy()
        {
            _policy = new CorsPolicy
            {
                AllowAnyMethod = true,
                AllowAnyHeader = true                
            };

            // Blocks on the subscriber lookup; origins are read once per instance, so later
            // subscriber changes are not seen by it.
            var subscribers = ConfigManager.GetSubscribers().Result;
            
            // OriginalString keeps each base URI exactly as configured.
            var origins = subscribers.Select(sub => sub.BaseURI.OriginalString).ToList();

            foreach (var origin in origins)
            {
                _policy.Origins.Add(origin.ToString());
                _policy.Origins.Add(origin.ToString());
            }
        }

        /// <summary>
        /// Returns the same prebuilt policy for every request.
        /// </summary>
        public Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(_policy);
        }
    }
}
