/*
 * Extension methods on HttpClient that send GET, PATCH, POST and PUT requests to a URI, with write
 * bodies sent as UTF-8 "application/json" string content. Each one awaits the matching HttpClient
 * call and hands back its result, so the client's own base address and default headers apply.
 */
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Security.Claims;
using SCIM.Models;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using SCIM.Models.Users;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR;
using SCIM.Models.Signals;
using SCIM.Signals;
using Group = SCIM.Models.Group;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using SCIM.Querying;
using static DelineaSSO.Authentication.Authentication;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Controllers;
using SCMLib;
using System.Text.RegularExpressions;

namespace SCIM.Extensions
{
    public static class HttpClientExtensions
    {
        public static async Task<bool> ValidateMachineState(this HttpClient httpClient)
        {
            return true;
        }

   
    
        public static async Task<string> GetStringWithLoginAsync(this HttpClient httpClient, string uri, bool firstcall = true, SecretServer.Model.AllodusCredentialsContract allodusData = null, bool loadAllodus = false, string partner = null)
        {
            // GetStringAsync throws HttpRequestException on a non-success status, whereas
            // GetWithLoginAsync below returns the response whatever its status.
            return await httpClient.GetStringAsync(uri);



        }




 
        public static async Task<HttpResponseMessage> GetWithLoginAsync(this HttpClient httpClient, string uri, bool firstcall = true, SecretServer.Model.AllodusCredentialsContract allodusData = null, bool loadAllodus = false, string partner = null)
        {
            return await httpClient.GetAsync(uri);
        }




        public static async Task<HttpResponseMessage> PatchWithLoginAsync(this HttpClient httpClient, string uri, string body, bool bCheck401 = true, bool skiprefreshcredentials = false, SecretServer.Model.AllodusCredentialsContract allodusData = null)
        {
            StringContent stringContent = new StringContent(body, Encoding.UTF8, "application/json");
            // The request is built by hand from the method name "PATCH" and the JSON content, then
            // sent through SendAsync.
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), uri)
            {
                Content = stringContent
            };
            return await httpClient.SendAsync(request);
        }

        public static async Task<HttpResponseMessage> PostWithLoginAsync(this HttpClient httpClient, string uri, dynamic body)
        {
            // Because body is dynamic, the StringContent constructor is chosen at run time. A
            // string body works, a non-string body such as a model object fails binding with a
            // RuntimeBinderException instead of being serialized, and a null body makes
            // StringContent throw.
            var json = body;
            HttpContent payload = new StringContent(json, Encoding.UTF8, "application/json");
            return await httpClient.PostAsync(uri, content: payload);
        }

        public static async Task<HttpResponseMessage> PutWithLoginAsync(this HttpClient httpClient, string uri, dynamic body, bool bCheck401 = true, bool skiprefreshcredentials = false, SecretServer.Model.AllodusCredentialsContract allodusData = null)
        {
           

            var json = body;
            // The same run-time binding as in PostWithLoginAsync applies here, so callers must
            // pass JSON that is already serialized into a string.
            HttpContent payload = new StringContent(json, Encoding.UTF8, "application/json");
            return  await httpClient.PutAsync(uri,content:payload);

        }
    }
}
