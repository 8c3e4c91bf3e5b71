/*
 * Wraps each MVC action to record it as a Log entry, store it through LogManager and push it as
 * JSON to SignalR listeners. Before the action runs it gathers URL, user, method, time and origin,
 * and in verbose mode reads the request body. Reading the body relies on
 * RequestBufferingMiddleware having enabled buffering under the same flag, so the stream can be
 * rewound. After next() returns it derives the response status from the result or the exception,
 * and errors in that later stage are swallowed.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SCIM.Helpers;
using SCIM.SignalR;
using Microsoft.AspNetCore.Http.Extensions;
using System.Net.Http.Headers;
using System.IO;
using scim;

namespace SCIM.Extensions
{
    [AttributeUsage(AttributeTargets.All)]
    public class LogAttribute : Attribute, IAsyncActionFilter
    {

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            Log log = new Log();
            var configService = context.HttpContext.RequestServices.GetService<ConfigManager>();
           
            IPHostEntry host;
            host = await Dns.GetHostEntryAsync(Dns.GetHostName());
            // First IPv4 address of this server host; when there is none the origin falls back to
            // the request's Host header.
            IPAddress ipAddress = Array.Find(host.AddressList, ip => ip.AddressFamily == AddressFamily.InterNetwork);
            log.RequestURI = new Uri(context.HttpContext.Request.GetDisplayUrl());
            log.User = Convert.ToString(HttpContextHelper.Current.User.Identity.Name);
            log.Action = context.HttpContext.Request.Method;
            log.DateTime = DateTime.Now;
            log.Origin = string.IsNullOrEmpty(ipAddress?.ToString()) ? Convert.ToString(HttpContextHelper.Current.Request.Host.Value) : ipAddress.ToString();
            // Only body-carrying methods are read, so GET and DELETE bodies are not logged.
            if(log.Action== HttpMethod.Post.Method || log.Action == HttpMethod.Put.Method || log.Action == HttpMethod.Patch.Method)
            {
                var size = context.HttpContext.Request.ContentLength;
                // ContentLength is null for chunked requests, and null > 0 is false, so such
                // bodies are skipped.
                if (size > 0 && configService.Is_Verbose_Logging)
                {
                    // Rewind, because model binding may already have read the stream before action
                    // filters run; seeking works only if buffering was enabled earlier.
                    context.HttpContext.Request.Body.Position = 0;
                    // leaveOpen true keeps the request stream usable after the reader is disposed,
                    // and the position is reset again so later readers start at the beginning.
                    using (var reader = new StreamReader(context.HttpContext.Request.Body, Encoding.UTF8, true, -1, true))
                    {
                        var body = await reader.ReadToEndAsync();
                        log.RequestMessage = body;
                        context.HttpContext.Request.Body.Position = 0;
                    }
                }
            }
            var executedContext = await next();
            // Capture the response status code   
            try
            {               
                if (executedContext.Result is ObjectResult obResult)
                {
                    // An ObjectResult with no explicit StatusCode, such as Ok(value), counts as
                    // 200; the payload is serialized into Message only for statuses other than 200
                    // and 201.
                    log.ResponseStatus = (HttpStatusCode)(obResult.StatusCode ?? 200);
                    if (log.ResponseStatus != HttpStatusCode.OK && log.ResponseStatus != HttpStatusCode.Created)
                    {
                        log.Message = JsonConvert.SerializeObject(obResult.Value);                        
                    }
                }
                else
                {

                   
                        // Other result types are probed by reflection for a readable int
                        // StatusCode property, as StatusCodeResult has; a null result, as when the
                        // action threw, gives a null property.
                        var property = executedContext.Result?.GetType().GetProperty("StatusCode");
                        int statusCode = 200;

                        // Check if the property exists and is of int type
                        if (property != null && property.CanRead && property.PropertyType == typeof(int))
                        {
                            statusCode = (int)property.GetValue(executedContext.Result);
                        }
                        else if (executedContext.Exception != null)
                        {
                            // With no readable status but an exception present, report 500;
                            // otherwise the default 200 stands.
                            statusCode = 500;
                       }
                        if (executedContext.Exception != null)
                        {
                            string message = string.Empty;
                            if (executedContext.Exception.InnerException == null)
                            {
                                message = executedContext.Exception.Message;
                            }
                            else
                            {
                                message = executedContext.Exception.InnerException.Message;
                            }
                            log.Message = "Message: " + message + ", StackTrace: " + executedContext.Exception.StackTrace;
                        }

                    log.ResponseStatus = (HttpStatusCode)statusCode;
                }
                // Stored before the verbose check, so the persisted entry keeps Message and only
                // the broadcast copy is stripped.
                await LogManager.Add(log);
                
                if (!configService.Is_Verbose_Logging)
                {
                    log.Message = string.Empty;
                }
                var jsonLog = JsonConvert.SerializeObject(log);

                var signalRService = context.HttpContext.RequestServices.GetService<ISignalRService>();
                signalRService.Send(jsonLog);

            }
            catch (Exception)
            {               
            }
        }
    }

}
