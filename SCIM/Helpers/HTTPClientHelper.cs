/*
 * Sends the connector's HTTP requests and keeps a Secret Server token cache, the static
 * SS_Token_Mapping, shared by all instances. Calls that take a base url go through
 * SendToSecretServer. If the token cached under that url's key is missing, empty or expired, it
 * first calls GetToken with the SS_URL marker credentials, so the endpoint's stored account logs
 * in and the new token is cached. Every call ends in SendAsync, which adds the Bearer header, logs
 * the exchange and turns an HttpRequestException or TaskCanceledException into a 503 response.
 * Client relies on CachedTokenHandler to find a cached token by url prefix instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SCIM.SignalR;
using SecretServer.Model;

namespace SCIM.Helpers
{
    /// <summary>
    /// HTTP calls of the connector. Secret Server calls take the SS base url (and the platform url, empty
    /// when there is none) and carry "Authorization: Bearer" with the token cached for that url in
    /// SS_Token_Mapping; a missing or expired token is first obtained with the endpoint's stored
    /// application account. An unreachable server answers 503 Service Unavailable.
    /// </summary>
    public class HTTPClientHelper
    {
        /// <summary>
        /// GetToken stores these tags in OwnerType. With useCache, an application-account request
        /// reuses only a token tagged Application, so a token from a user's own login is never
        /// handed out as the application's.
        /// </summary>
        private const string ApplicationOwner = "Application";
        private const string UserOwner = "User";

        /// <summary>
        /// Secret Server tokens by "baseUrl" or "baseUrl||platformUrl" (urls with scheme).
        /// </summary>
        public static ConcurrentDictionary<string, SecretServerToken> SS_Token_Mapping { get; } =
            new ConcurrentDictionary<string, SecretServerToken>(StringComparer.OrdinalIgnoreCase);

        private readonly ConfigManager _configManager;
        private readonly SecretServerRequestLogger _requestLogger;
        /// <summary>
        /// Plain client used by SendAsync; it adds no header of its own.
        /// </summary>
        private readonly HttpClient _httpClient;

        public HTTPClientHelper(ConfigManager configManager, ISignalRService signalRService)
        {
            _configManager = configManager;
            _requestLogger = new SecretServerRequestLogger(configManager, signalRService);

            // One handler serves both clients. Both HttpClient constructors pass false, so
            // disposing either client leaves the shared handler usable.
            var handler = new HttpClientHandler();
            if (configManager.SkipSSLCheck)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            _httpClient = new HttpClient(handler, false);
            Client = new HttpClient(new CachedTokenHandler(handler), false);
        }

        /// <summary>
        /// Client for requests built by the caller: a request to a Secret Server url that has a valid
        /// cached token and carries no Authorization header gets that token.
        /// </summary>
        public HttpClient Client { get; }

        /// <summary>
        /// Joins base and path with exactly one slash; for example, "A/SecretServer/" and
        /// "/api/v1/users/" give "A/SecretServer/api/v1/users/". A null or empty path returns the
        /// base unchanged. new Uri(string) throws on a relative text.
        /// </summary>
        public static Uri ConstructRequestUri(string baseUrl, string path)
        {
            if (string.IsNullOrEmpty(path))
                return new Uri(baseUrl);
            return new Uri(baseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
        }

        #region Secret Server calls with the cached token

        /// <summary>
        /// The request goes to uri as given. baseUrl and platformUrl only choose the cached token
        /// and, when there is none, the endpoint that logs in.
        /// </summary>
        public async Task<HttpResponseMessage> GetURI(Uri uri, string baseUrl, string platformUrl)
        {
            return await SendToSecretServer(HttpMethod.Get, uri, null, baseUrl, platformUrl);
        }

        public async Task<HttpResponseMessage> DeleteURI(Uri uri, string baseUrl, string platformUrl)
        {
            return await SendToSecretServer(HttpMethod.Delete, uri, null, baseUrl, platformUrl);
        }

        /// <summary>POST with a form (application/x-www-form-urlencoded) body.</summary>
        public async Task<HttpResponseMessage> PostURI(Uri uri, Dictionary<string, string> body, string baseUrl, string platformUrl)
        {
            // A null body makes FormUrlEncodedContent throw before anything is sent.
            return await SendToSecretServer(HttpMethod.Post, uri, new FormUrlEncodedContent(body), baseUrl, platformUrl);
        }

        /// <summary>PUT with a form (application/x-www-form-urlencoded) body.</summary>
        public async Task<HttpResponseMessage> PutURI(Uri uri, Dictionary<string, string> body, string baseUrl, string platformUrl)
        {
            return await SendToSecretServer(HttpMethod.Put, uri, new FormUrlEncodedContent(body), baseUrl, platformUrl);
        }

        public async Task<HttpResponseMessage> PostJSONURI(Uri uri, string json, string baseUrl, string platformUrl)
        {
            return await SendToSecretServer(HttpMethod.Post, uri, JsonContent(json), baseUrl, platformUrl);
        }

        public async Task<HttpResponseMessage> PutJSONURI(Uri uri, string json, string baseUrl, string platformUrl)
        {
            return await SendToSecretServer(HttpMethod.Put, uri, JsonContent(json), baseUrl, platformUrl);
        }

        public async Task<HttpResponseMessage> PatchURI(Uri uri, string json, string baseUrl, string platformUrl)
        {
            return await SendToSecretServer(HttpMethod.Patch, uri, JsonContent(json), baseUrl, platformUrl);
        }

        #endregion

        #region Calls with a given token or none

        /// <summary>
        /// The token is sent exactly as given, and a null or empty one means no Authorization
        /// header. The cache is neither read nor filled.
        /// </summary>
        public async Task<HttpResponseMessage> GetURIWithToken(Uri uri, string token)
        {
            return await SendAsync(HttpMethod.Get, uri, null, token);
        }

        /// <summary>
        /// Unlike the four-argument PostJSONURI, the token comes second and the json third.
        /// Swapping them still compiles and sends the token as the body.
        /// </summary>
        public async Task<HttpResponseMessage> PostJSONURI(Uri uri, string token, string json)
        {
            return await SendAsync(HttpMethod.Post, uri, JsonContent(json), token);
        }

        public async Task<HttpResponseMessage> PutJSONURI(Uri uri, string token, string json)
        {
            return await SendAsync(HttpMethod.Put, uri, JsonContent(json), token);
        }

        public async Task<HttpResponseMessage> GetResourceTypes(Uri uri)
        {
            return await SendAsync(HttpMethod.Get, uri, null, null);
        }

        #endregion

        #region Tokens

        /// <summary>
        /// Logs in to Secret Server (or, with a platform url, to the platform) with the password grant and
        /// caches the token for the url. ScimConstants.SS_URL.SS_Username/SS_Domain/SS_Password stand for
        /// the stored application account of the endpoint. With <paramref name="useCache"/> a valid cached
        /// token is answered without logging in (for the application account: one it obtained).
        /// </summary>
        public async Task<HttpResponseMessage> GetToken(string baseUrl, string username, string domain, string password, string platformUrl = "", bool useCache = false)
        {
            // The token endpoint uses the platform url when one is given, but the key always
            // starts with the base url.
            string key = TokenKey(baseUrl, platformUrl);
            // Any one marker makes this an application-account call. Each marker is then replaced
            // on its own, so a caller may mix markers with literal values.
            bool applicationAccount = username == ScimConstants.SS_URL.SS_Username
                || domain == ScimConstants.SS_URL.SS_Domain || password == ScimConstants.SS_URL.SS_Password;
            Uri tokenUri = ConstructRequestUri(string.IsNullOrEmpty(platformUrl) ? baseUrl : platformUrl, ScimConstants.SS_URL.SS_Token_EndPoint);

            // The shortcut answers a synthetic 200 whose body is the cached token as JSON, so
            // callers read it like a real login. A call with user credentials accepts any valid
            // token cached under the key.
            if (useCache && SS_Token_Mapping.TryGetValue(key, out var cached) && IsValid(cached)
                && (!applicationAccount || cached.OwnerType == ApplicationOwner))
            {
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent(JsonConvert.SerializeObject(cached)),
                    RequestMessage = new HttpRequestMessage(HttpMethod.Post, tokenUri)
                };
            }

            if (applicationAccount)
            {
                // BaseURI is compared with baseUrl after ConfigManager.RemoveHttp, ignoring case.
                var endpoint = (await _configManager.GetSSEndpoints())
                    .Find(x => string.Equals(x.BaseURI, ConfigManager.RemoveHttp(baseUrl), StringComparison.OrdinalIgnoreCase));
                // With no stored endpoint, no request is made and the cache is left as it is.
                if (endpoint == null)
                {
                    var error = SSErrorType.Secret_Server_Not_Configured;
                    return ErrorResponse(HttpStatusCode.Unauthorized, error.Type, error.Message, new HttpRequestMessage(HttpMethod.Post, tokenUri));
                }
                username = username == ScimConstants.SS_URL.SS_Username ? endpoint.UserName : username;
                domain = domain == ScimConstants.SS_URL.SS_Domain ? endpoint.Domain : domain;
                password = password == ScimConstants.SS_URL.SS_Password ? endpoint.Password : password;
            }

            var response = await RequestToken(tokenUri, username, password, domain);
            // A failed login returns the server's response unchanged and caches nothing.
            if (response.IsSuccessStatusCode)
            {
                var token = JsonConvert.DeserializeObject<SecretServerToken>(await response.Content.ReadAsStringAsync());
                // A success body with no token value is still returned but not cached, so the next
                // SendToSecretServer logs in again.
                if (token != null && !string.IsNullOrEmpty(token.TokenValue))
                {
                    // a token whose lifetime is not given is kept 20 minutes
                    token.ExpiresTime = DateTime.UtcNow.AddSeconds(int.TryParse(token.ExpiresIn, out int seconds) ? seconds : 1200);
                    // The expiry is set in UTC, as IsValid expects; for example, ExpiresIn "3600"
                    // keeps the token one hour from now.
                    token.OwnerType = applicationAccount ? ApplicationOwner : UserOwner;
                    // Overwrites any earlier token for the key; when two logins race, whichever
                    // finishes last stays.
                    SS_Token_Mapping[key] = token;
                }
            }
            return response;
        }

        /// <summary>
        /// Forgets the cached token of the url (urls compared without scheme); with
        /// <paramref name="force"/> false only an expired one.
        /// </summary>
        public void ResetSecretServerToken(string baseUrl, string platformUrl = "", bool force = true)
        {
            // Schemes are stripped from both keys, so entries cached under http and https forms of
            // the same urls both go. ConcurrentDictionary allows TryRemove during enumeration.
            string key = NormalizedKey(TokenKey(baseUrl, platformUrl));
            foreach (var entry in SS_Token_Mapping)
            {
                // With force false, only entries IsValid rejects (no value or past expiry) are
                // removed.
                if (NormalizedKey(entry.Key) == key && (force || !IsValid(entry.Value)))
                    SS_Token_Mapping.TryRemove(entry.Key, out _);
            }
        }

        /// <summary>
        /// Asks Secret Server (or the platform) for a token with these credentials without caching it.
        /// </summary>
        public async Task<HttpResponseMessage> PostVerifyEndpoint(string baseUrl, string username, string password, string domain, string platformUrl)
        {
            // The parameter order here is username, password, domain, unlike GetToken's username,
            // domain, password.
            string server = string.IsNullOrEmpty(platformUrl) ? baseUrl : platformUrl;
            return await RequestToken(ConstructRequestUri(server, ScimConstants.SS_URL.SS_Token_EndPoint), username, password, domain);
        }

        /// <summary>
        /// Asks for a token at another endpoint path of the server, without caching it.
        /// </summary>
        public async Task<HttpResponseMessage> GetVerifyEndpoint(string baseUrl, string endpoint, string username, string password)
        {
            return await RequestToken(ConstructRequestUri(baseUrl, endpoint), username, password, null);
        }

        /// <summary>
        /// What kind of server <paramref name="url"/> is. The connector logs in to Secret Server directly
        /// (no platform discovery): the url is the vault itself.
        /// </summary>
        public Task<ServerDetails> CheckServerDetails(string username, string password, string url)
        {
            // The credentials are unused. A url that is not absolute yields Invalid_Url's message
            // in Error rather than an exception.
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
                return Task.FromResult(new ServerDetails { Error = SSErrorType.Invalid_Url.Message });

            return Task.FromResult(new ServerDetails { IsPlatformLogin = false, ServerURL = url, VaultURL = url });
        }

        #endregion

        #region Private

        private async Task<HttpResponseMessage> SendToSecretServer(HttpMethod method, Uri uri, HttpContent content, string baseUrl, string platformUrl)
        {
            SS_Token_Mapping.TryGetValue(TokenKey(baseUrl, platformUrl), out var token);
            if (!IsValid(token))
            {
                // A refresh always logs in with the endpoint's stored account, whoever obtained
                // the earlier token.
                var tokenResponse = await GetToken(baseUrl, ScimConstants.SS_URL.SS_Username, ScimConstants.SS_URL.SS_Domain, ScimConstants.SS_URL.SS_Password, platformUrl);
                // The failed login response, such as the 401 for an unconfigured endpoint or a
                // 503, stands in for the intended request's response.
                if (!tokenResponse.IsSuccessStatusCode)
                    return tokenResponse;
                // If the login cached nothing, token is whatever the key already held, possibly
                // nothing, and then the request goes without Authorization.
                SS_Token_Mapping.TryGetValue(TokenKey(baseUrl, platformUrl), out token);
            }
            return await SendAsync(method, uri, content, token?.TokenValue);
        }

        private async Task<HttpResponseMessage> RequestToken(Uri tokenUri, string username, string password, string domain)
        {
            // A null username or password is posted as an empty string; domain is added only when
            // it has text.
            var form = new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "username", username ?? string.Empty },
                { "password", password ?? string.Empty }
            };
            if (!string.IsNullOrEmpty(domain))
                form.Add("domain", domain);

            // the credentials are not logged
            return await SendAsync(HttpMethod.Post, tokenUri, new FormUrlEncodedContent(form), null, false);
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, HttpContent content, string token, bool logContent = true)
        {
            var request = new HttpRequestMessage(method, uri) { Content = content };
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The body is read before sending so its text can be logged with the outcome. Token
            // requests pass logContent false, so their body is never logged.
            string requestData = content != null && logContent ? await content.ReadAsStringAsync() : null;
            try
            {
                // Error status codes come back as responses, not exceptions, and are logged the
                // same way.
                var response = await _httpClient.SendAsync(request);
                await _requestLogger.LogRequest(method.Method, uri, requestData, response);
                return response;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                await _requestLogger.LogRequest(method.Method, uri, requestData, ex);
                var error = SSErrorType.ServiceUnavailable;
                // The caller gets a 503 in ErrorResponse's JSON shape, with RequestMessage set,
                // and can handle it like a server answer.
                return ErrorResponse(HttpStatusCode.ServiceUnavailable, error.Type, error.Message, request);
            }
        }

        /// <summary>
        /// The body is {"errorCode": ..., "message": ...}, the shape shared by every synthetic
        /// failure here.
        /// </summary>
        private static HttpResponseMessage ErrorResponse(HttpStatusCode status, string errorCode, string message, HttpRequestMessage request)
        {
            return new HttpResponseMessage(status)
            {
                Content = JsonContent(JsonConvert.SerializeObject(new { errorCode, message })),
                RequestMessage = request
            };
        }

        private static StringContent JsonContent(string json)
        {
            // A null json is sent as an empty application/json body.
            return new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Without a platform url the key is the base url alone; otherwise both are joined by "||",
        /// for example ("A", "P") gives "A||P". Schemes are kept.
        /// </summary>
        private static string TokenKey(string baseUrl, string platformUrl)
        {
            return string.IsNullOrEmpty(platformUrl) ? baseUrl : string.Format("{0}||{1}", baseUrl, platformUrl);
        }

        private static string NormalizedKey(string key)
        {
            // Splits on "||" and runs each part through ConfigManager.RemoveHttp, so keys compare
            // without their schemes.
            return string.Join("||", key.Split("||").Select(ConfigManager.RemoveHttp));
        }

        private static bool IsValid(SecretServerToken token)
        {
            // A token exactly at its expiry time already counts as expired.
            return token != null && !string.IsNullOrEmpty(token.TokenValue) && DateTime.UtcNow < token.ExpiresTime;
        }

        private sealed class CachedTokenHandler : DelegatingHandler
        {
            public CachedTokenHandler(HttpMessageHandler innerHandler) : base(innerHandler)
            {
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // An Authorization header set by the caller is never replaced.
                if (request.Headers.Authorization == null && request.RequestUri != null)
                {
                    string url = request.RequestUri.AbsoluteUri;
                    // Matches the url against each key's base-url part plus a slash, ignoring case
                    // but not scheme. So "A/SS" matches "A/SS/api/..." but neither "A/SS2/..." nor
                    // "A/SS" itself. With several valid keys for one base, enumeration order picks
                    // the token.
                    var token = SS_Token_Mapping
                        .Where(x => IsValid(x.Value) && url.StartsWith(x.Key.Split("||")[0].TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Value.TokenValue)
                        .FirstOrDefault();
                    if (token != null)
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }

        #endregion
    }
}
