/*
 * Records outbound calls to Secret Server as Log entries, but only when verbose logging is on;
 * otherwise LogRequest does nothing. The caller passes the method, target URL, request payload and
 * either the HttpResponseMessage or the exception the call produced. The entry is stored via
 * LogManager, then broadcast as JSON through the SignalR service, like LogAttribute does for
 * incoming requests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading.Tasks;
using Newtonsoft.Json;
using scim;

namespace SCIM.Helpers
{
    public class SecretServerRequestLogger
    {
        private readonly ConfigManager _configManager;
        private readonly SignalR.ISignalRService _signalRService;

        public SecretServerRequestLogger(ConfigManager configManager, SignalR.ISignalRService signalRService)
        {
            _configManager = configManager;
            _signalRService= signalRService;
        }
        public async Task LogRequest(string method, Uri url, string requestData, object response)
        {
            if(_configManager.Is_Verbose_Logging)
            {
                Log log = new Log();
            var hostname = Dns.GetHostName();
            var ipEntry = await Dns.GetHostEntryAsync(hostname);
            // User and the fallback origin come from the current HTTP context, so this has to run
            // within a request.
            var ipAddress = ipEntry.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            
            log.RequestURI = url;
            log.User = Convert.ToString(HttpContextHelper.Current.User.Identity.Name);
            log.Action = method;
            log.DateTime = DateTime.Now;
            log.Origin = string.IsNullOrEmpty(ipAddress?.ToString()) ? Convert.ToString(HttpContextHelper.Current.Request.Host.Value) : ipAddress.ToString();
            log.RequestMessage = requestData;
            if(response is HttpResponseMessage httpResponse)
            {
                // The response body is read only for failures; 200 and 201 leave Message empty.
                if(httpResponse.StatusCode!=HttpStatusCode.OK && httpResponse.StatusCode !=HttpStatusCode.Created)
                {
                    log.Message = await httpResponse.Content.ReadAsStringAsync();
                }
                log.ResponseStatus = httpResponse.StatusCode;
            }
            else if (response is Exception exception)
            {
                // The inner exception's message is preferred, one level deep, and any exception is
                // logged as 500.
                string message = string.Empty;
                if (exception.InnerException == null)
                {
                    message = exception.Message;
                }
                else
                {
                    message = exception.InnerException.Message;
                }
                log.Message = message;
                log.ResponseStatus = HttpStatusCode.InternalServerError;
                }
            await LogManager.Add(log);

            // Message is not cleared before broadcasting, since this path only runs in verbose
            // mode.
            string jsonLog = JsonConvert.SerializeObject(log);
            _signalRService.Send(jsonLog);

            }

        }
       
    }
}
