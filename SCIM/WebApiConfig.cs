/*
 * Configures Web API: bearer-only host authentication, global exception, token and authorization
 * filters, open CORS, extra JSON media types, and attribute plus convention routes.
 */
using System.Web.Http;
using SCIM.Extensions;
using System.Web.Http.Cors;
using System.Net.Http.Headers;

namespace SCIM
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Ignores principals set by the host so only the Bearer OWIN authentication below
            // fills in the user before authorization filters run.
            config.SuppressDefaultHostAuthentication();
            config.Filters.Add(new HostAuthenticationFilter("Bearer"));
            config.MapHttpAttributeRoutes();
            config.Filters.Add(new ExceptionFilter());
            config.Filters.Add(new ValidateTokenAttribute());
            // AuthorizationFilter's token branch relies on the principal set by the Bearer filter
            // above.
            config.Filters.Add(new AuthorizationFilter());
            // Allows every origin, header and method for all controllers.
            var cors = new EnableCorsAttribute("*", "*", "*");
            config.EnableCors(cors);
            // These media types are read and written as JSON, including SCIM's
            // application/scim+json.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/plain"));
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/scim+json"));
            
            // Web API routes
            config.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
