using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using SecretServerStandIn;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>
    /// The Secret Server stand-in on a loopback port and the connector (as scim.Program wires it) in-process,
    /// both over a temp copy of the connector's content root, so no test rewrites tracked files.
    /// </summary>
    public class ServiceFixture : IAsyncLifetime
    {
        public string AdminPassword { get; } = "Pw-" + Guid.NewGuid().ToString("N");
        public string ContentRoot { get; private set; }
        public string StubUrl { get; private set; }
        public string SSBase { get; private set; }
        public WebApplication Stub { get; private set; }
        public WebApplicationFactory<scim.Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            // A unique temp folder per fixture run, so tests that rewrite appsettings.json never
            // touch the build output or another run's copy.
            ContentRoot = Path.Combine(Path.GetTempPath(), "scim-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ContentRoot);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(ContentRoot, "appsettings.json"));
            foreach (var folder in new[] { "SqlQuery", "Responses" })
            {
                Directory.CreateDirectory(Path.Combine(ContentRoot, folder));
                // The folder is still created empty when the build output lacks it, so the
                // connector always finds it in the content root.
                if (!Directory.Exists(Path.Combine(AppContext.BaseDirectory, folder))) continue;
                foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, folder)))
                    File.Copy(file, Path.Combine(ContentRoot, folder, Path.GetFileName(file)));
            }
            // This is process-wide, so code that resolves relative paths against the working
            // directory reads the temp copy too.
            Directory.SetCurrentDirectory(ContentRoot);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            StubUrl = $"http://127.0.0.1:{port}";
            SSBase = $"127.0.0.1:{port}/SecretServer";
            Stub = SecretServerApp.Build(new[] { "--urls", StubUrl, "--AdminPassword", AdminPassword });
            await Stub.StartAsync();

            // the tests rewrite appsettings.json and reload it themselves, as ConfigManager does; the host's file watcher
            // would reload it at any moment after, possibly while a later write is half done
            Environment.SetEnvironmentVariable("DOTNET_hostBuilder__reloadConfigOnChange", "false");
            // UseContentRoot points the in-memory connector at the temp copy, not at the project
            // folder.
            Factory = new WebApplicationFactory<scim.Program>().WithWebHostBuilder(b => b.UseContentRoot(ContentRoot));
            Client = Factory.CreateClient();
        }

        public async Task DisposeAsync()
        {
            Factory?.Dispose();
            if (Stub != null) await Stub.StopAsync();
        }

        public Task<HttpResponseMessage> Login(string userName, string password, string baseUrl = null) =>
            Client.PostAsync("/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = userName, ["password"] = password,
                ["baseurl"] = baseUrl ?? SSBase, ["allowHttp"] = "true"
            }));

        /// <summary>Admin login through the real chain; returns the token response (access_token, refresh_token).</summary>
        public async Task<JObject> AdminLogin()
        {
            var response = await Login("admin", AdminPassword);
            var body = await response.Content.ReadAsStringAsync();
            // The body is the assertion message, so a failed login shows the connector's reason.
            Assert.True(response.IsSuccessStatusCode, body);
            return JObject.Parse(body);
        }

        /// <summary>A client carrying a fresh admin bearer token.</summary>
        public async Task<HttpClient> AdminClient()
        {
            var client = Factory.CreateClient();
            // Every call performs a new login, so each client carries its own token.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)(await AdminLogin())["access_token"]);
            return client;
        }

        /// <summary>Calls the stand-in's own API as its admin (to seed or check Secret Server data).</summary>
        public async Task<HttpClient> StubAdminClient()
        {
            var http = new HttpClient { BaseAddress = new Uri(StubUrl) };
            var token = await http.PostAsync("/SecretServer/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = "admin", ["password"] = AdminPassword
            }));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"]);
            return http;
        }

        /// <summary>The Secret Server account SetUpSCIM is given (created in the stand-in by ApplicationClient).</summary>
        public const string AppUserName = "scim-app";
        public string AppPassword { get; } = "App-" + Guid.NewGuid().ToString("N");

        /// <summary>The SCIM endpoint (subscriber) ApplicationClient created.</summary>
        public JObject Subscriber { get; private set; }

        /// <summary>
        /// The cached task makes every caller share one setup. A setup that faults stays faulted
        /// for the rest of the fixture.
        /// </summary>
        private Task<HttpClient> _application;

        /// <summary>
        /// PLAN section 5, run once per fixture: admin login, POST /SetUpSCIM with an account created in the stand-in,
        /// POST /Subscriber, and that subscriber's application token (nonExpiry=true); a client carrying it (role Application).
        /// </summary>
        public Task<HttpClient> ApplicationClient() => _application ??= SetUpApplication();

        private async Task<HttpClient> SetUpApplication()
        {
            var stub = await StubAdminClient();
            await Ok(await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = AppUserName, ["password"] = AppPassword })));

            var admin = await AdminClient();
            // Starts from the current endpoint settings and replaces only the account fields, so
            // the other fields are posted back as they were.
            var endpoint = JObject.Parse(await admin.GetStringAsync("/SSEndpoint"));
            endpoint["userName"] = AppUserName;
            endpoint["password"] = AppPassword;
            await Ok(await admin.PostAsync("/SetUpSCIM", Json(endpoint)));

            Subscriber = await Ok(await admin.PostAsync("/Subscriber", Json(new JObject
            {
                ["name"] = "SCIM tests", ["baseURI"] = "https://idp.example/scim", ["userName"] = "idp", ["password"] = "idp-secret", ["serverUrl"] = SSBase
            })));
            // This token request carries the admin bearer set on this client.
            var token = await Ok(await admin.PostAsync("/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["nonExpiry"] = "true", ["subscriberId"] = (string)Subscriber["id"], ["serverUrl"] = SSBase
            })));

            var client = Factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            return client;
        }

        public static StringContent Json(JToken body) => new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");

        /// <summary>
        /// Any 2xx passes, because a success status is passed as the expected one; 201 expects 201.
        /// On failure, OK is expected, so the assertion fails and shows the body. The cast throws
        /// if the body is a JSON array.
        /// </summary>
        private static async Task<JObject> Ok(HttpResponseMessage response) => (JObject)await Read(response, response.IsSuccessStatusCode ? response.StatusCode : HttpStatusCode.OK);

        /// <summary>Asserts the status (the body is in the message) and reads the JSON body; a plain-text body as a string value.</summary>
        public static async Task<JToken> Read(HttpResponseMessage response, HttpStatusCode expected)
        {
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, response.RequestMessage?.RequestUri + " " + response.StatusCode + ": " + body);
            // An empty body, such as a 204 response, yields null.
            if (body.Length == 0) return null;
            // A body that is not JSON comes back as a string value instead of throwing.
            try { return JToken.Parse(body); }
            catch (Newtonsoft.Json.JsonReaderException) { return new JValue(body); }
        }
    }

    /// <summary>
    /// Every class in this collection shares one fixture. xUnit runs a collection's tests one at a
    /// time, which the shared working directory and the appsettings.json rewrites rely on.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
