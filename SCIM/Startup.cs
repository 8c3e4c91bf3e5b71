/*
 * Configures the ASP.NET Core host. The constructor copies configuration values into static fields
 * of ScimConstants and scim.Program before any service is built. ConfigureServices registers MVC
 * with the SCIM JSON media type, the shared singletons and SignalR. It also sets up an OpenIddict
 * server that issues tokens at oauth2/token, and validation that checks them against that same
 * local server. Configure then adjusts each SQLite connection as it opens, creates the default
 * configuration and builds the middleware pipeline in the order routing, CORS, authentication,
 * authorization, endpoints.
 */
using System.Collections.Concurrent;
using System.Data.SQLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenIddict.Server;
using Microsoft.AspNetCore;
using OpenIddict.Validation.AspNetCore;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.SignalR;

namespace SCIM
{
    public class Startup
    {
        /// <summary>
        /// These process-wide tables are shared by all requests and threads. Keys differing only in
        /// case share one entry.
        /// </summary>
        public static ConcurrentDictionary<string, bool> SSHttpsEnabled { get; } = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public static ConcurrentDictionary<string, int> EndpointFailures { get; } = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public Startup(IConfiguration configuration, IWebHostEnvironment environment)
        {
            Configuration = configuration;
            ScimConstants.ContentRootPath = environment.ContentRootPath;
            // GetValue gives null here when the key is absent.
            ScimConstants.Settings.LOG_FREQUENCY = configuration.GetValue<string>("LOG_FREQUENCY");
            // A missing key reads as false, so high availability stays off unless configured.
            scim.Program.IsHighAvailabilitySetup = configuration.GetValue<bool>("IsHighAvailabilitySetup");
            scim.Program.SharedFolderPath = configuration.GetValue<string>("SharedFolderPath");
            scim.Program.EncryptionKey = configuration.GetValue<string>("EncryptionKey");
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // The filter is added globally, so it wraps every controller action.
            // AddControllersAsServices makes the container build controllers, so their
            // dependencies come from the registrations below.
            services.AddControllers(options => options.Filters.Add(new ExceptionFilter()))
                .AddNewtonsoftJson()
                .AddMvcOptions(options =>
                {
                    // SCIM clients send application/scim+json. Without this media type on the
                    // Newtonsoft input formatters, such bodies are refused with 415 Unsupported
                    // Media Type. On the output formatters it lets responses be written under that
                    // type.
                    foreach (var formatter in options.InputFormatters.OfType<Microsoft.AspNetCore.Mvc.Formatters.NewtonsoftJsonInputFormatter>())
                        formatter.SupportedMediaTypes.Add("application/scim+json");
                    foreach (var formatter in options.OutputFormatters.OfType<Microsoft.AspNetCore.Mvc.Formatters.NewtonsoftJsonOutputFormatter>())
                        formatter.SupportedMediaTypes.Add("application/scim+json");
                })
                .AddControllersAsServices();
            services.AddSingleton<ConfigManager>();
            services.AddSingleton<HTTPClientHelper>();
            services.AddSingleton<SecretServerManager>();
            services.AddMemoryCache();
            // These filters are scoped, so each request gets its own instance when they are
            // resolved from the container.
            services.AddScoped<SSTokenFilter>();
            services.AddScoped<UniqueResourceFilter>();
            services.AddHttpContextAccessor();
            services.AddSignalR();
            // A singleton keeps the lazily resolved hub context for the whole process lifetime.
            services.AddSingleton<ISignalRService, SignalRService>();
            services.AddCors(options => options.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

            // Both configured key values go to CryptoEngine, and the returned pair supplies the
            // encryption and signing keys below.
            var keys = CryptoEngine.GetOrCreateTokenKeys(Configuration.GetValue<string>("TokenEncryptionKey"), Configuration.GetValue<string>("TokenSigningKey"));
            services.AddOpenIddict()
                .AddServer(options =>
                {
                    options.SetTokenEndpointUris("oauth2/token");
                    options.AllowPasswordFlow().AllowRefreshTokenFlow();
                    options.AcceptAnonymousClients();
                    // Degraded mode runs OpenIddict without its application, authorization and
                    // token stores. Request checks are then left to custom handlers such as the
                    // one added below.
                    options.EnableDegradedMode();
                    options.DisableTokenStorage();
                    options.AddEncryptionKey(keys.tokenEncryptionKey);
                    options.AddSigningKey(keys.tokenSigningKey);
                    // This signing key is generated in memory at startup and is lost on each
                    // restart, unlike the configured one.
                    options.AddEphemeralSigningKey();
                    // Passthrough lets token requests reach a controller action instead of being
                    // answered by OpenIddict alone. The transport requirement is lifted, so plain
                    // HTTP token requests are accepted.
                    options.UseAspNetCore().EnableTokenEndpointPassthrough().DisableTransportSecurityRequirement();
                    // The inline handler checks nothing and returns at once, so every token
                    // request is passed through.
                    options.AddEventHandler<OpenIddictServerEvents.ValidateTokenRequestContext>(builder => builder.UseInlineHandler(context => default));
                    // the application token (nonExpiry=true) is a password-grant request without username/password: AuthorizationController checks them
                    options.RemoveEventHandler(OpenIddictServerHandlers.Exchange.ValidateResourceOwnerCredentialsParameters.Descriptor);
                    // a token issued outside the token endpoint (AccessTokenExtensions) has no HTTP response to apply: its caller returns it
                    options.AddEventHandler<OpenIddictServerEvents.ApplyTokenResponseContext>(builder => builder.UseInlineHandler(context =>
                    {
                        // Requests that came through the token endpoint have an HTTP request and
                        // keep the default response handling.
                        if (context.Transaction.GetHttpRequest() == null) context.HandleRequest();
                        return default;
                    }));
                })
                .AddValidation(options =>
                {
                    // Validation reads its keys and settings from the server configured above in
                    // this same process.
                    options.UseLocalServer();
                    options.UseAspNetCore();
                });
            // Making OpenIddict validation the default scheme means [Authorize], as on
            // NotificationHub, checks the bearer tokens this server issues.
            services.AddAuthentication(OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
            services.AddAuthorization();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ConfigManager configManager, IHttpContextAccessor httpContextAccessor)
        {
            // Hands the accessor to a static helper so static code can reach the current HTTP
            // context.
            HttpContextHelper.Configure(httpContextAccessor);
            // the bundled SQLite is built without double-quoted string literals, which the SCIM filter SQL uses
            SQLiteConnection.Changed += (sender, e) => { if (e.EventType == SQLiteConnectionEventType.Opened && sender is SQLiteConnection connection) connection.SetConfigurationOption(SQLiteConfigDbOpsEnum.SQLITE_DBCONFIG_DQS_DML, true); };
            // Runs once at startup, before the pipeline below serves any request.
            configManager.CreateDefault();
            // This middleware is registered first, so it sees each request before routing and
            // authentication.
            app.UseMiddleware<RequestBufferingMiddleware>();
            // The order of these calls matters. Routing must come before CORS, authentication and
            // authorization so they see the selected endpoint, and all of them must come before
            // UseEndpoints.
            app.UseRouting();
            app.UseCors();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // Admin clients connect at this path. The hub's Authorize attribute admits only
                // the Admin role.
                endpoints.MapHub<NotificationHub>("/hubs/notifications");
            });
        }
    }
}
