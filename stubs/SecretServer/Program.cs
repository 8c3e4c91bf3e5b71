// Secret Server stand-in for this project: start, token endpoint, bearer check and request/response helpers.
// Serves everything below /SecretServer. Start: dotnet run --project stubs/SecretServer -- --urls http://127.0.0.1:5100
// In-process (tests): var app = SecretServerApp.Build(new[] { "--urls", url, "--AdminPassword", pw }); await app.StartAsync();
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SecretServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args) => SecretServerApp.Build(args).Run();
    }

    public static class SecretServerApp
    {
        public const string Api = "/SecretServer/api/v1";

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var config = builder.Configuration;
            var db = new Db(config["Database"] ?? "", config["AdminPassword"] ?? throw new InvalidOperationException("Setting AdminPassword is missing."));
            builder.Services.AddSingleton(db);
            var app = builder.Build();
            app.Lifetime.ApplicationStopped.Register(db.Dispose);

            var tokens = new ConcurrentDictionary<string, (long UserId, DateTime Expires)>();
            var lifetime = int.TryParse(config["TokenLifetimeSeconds"], out var seconds) ? seconds : 1200;

            app.MapGet("/SecretServer", () => Results.Text("Secret Server stand-in: " + db.Scalar("SELECT COUNT(*) FROM Users") + " users."));
            Updates.Map(app, config);

            app.MapPost("/SecretServer/oauth2/token", async (HttpRequest request) =>
            {
                var body = await Http.Body(request);
                // Only the password grant is accepted here, so a refresh_token grant gets
                // unsupported_grant_type, unlike the real server, which also takes that grant. The
                // answer below carries no refresh_token either.
                if (!string.Equals(body.Str("grant_type"), "password", StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                var user = db.One("SELECT UserId FROM Users WHERE UserName = @name COLLATE NOCASE AND PasswordHash = @hash AND Enabled = 1",
                    new { name = body.Str("username") ?? "", hash = Db.Hash(body.Str("password") ?? "") });
                if (user == null)
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                db.Exec("UPDATE Users SET LastLogin = @now WHERE UserId = @id", new { now = Db.Now(), id = user["UserId"] });
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                tokens[token] = ((long)user["UserId"]!, DateTime.UtcNow.AddSeconds(lifetime));
                return Results.Json(new { access_token = token, token_type = "bearer", expires_in = lifetime });
            });

            var api = app.MapGroup(Api).AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
                if (!tokens.TryGetValue(token, out var entry) || entry.Expires < DateTime.UtcNow
                    || db.Scalar("SELECT Enabled FROM Users WHERE UserId = @id", new { id = entry.UserId }) is not true)
                    return Http.Error("API_AuthenticationFailed", "Authentication failed.", 401);
                context.HttpContext.Items["UserId"] = entry.UserId;
                return await next(context);
            });
            ApiDirectory.Map(api, db);
            ApiSecrets.Map(api, db);
            ApiReports.Map(api, db);
            api.MapFallback(() => Http.Error("API_ResourceNotFound", "No such resource here (unknown path, method or id)."));
            return app;
        }
    }

    /// <summary>Request bodies (JSON or form, keys case-insensitive, values typed or strings) and answers.</summary>
    public static class Http
    {
        public static async Task<JsonObject> Body(HttpRequest request)
        {
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                var obj = new JsonObject();
                foreach (var pair in form)
                    obj[pair.Key] = pair.Value.Count > 1 ? new JsonArray(pair.Value.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()) : JsonValue.Create(pair.Value.ToString());
                return obj;
            }
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
                return new JsonObject();
            try
            {
                return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }

        public static JsonNode? Get(this JsonObject? obj, string key) =>
            obj?.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

        public static bool Has(this JsonObject obj, string key) => obj.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

        public static string? Str(this JsonObject? obj, string key) => Str(obj.Get(key));

        public static long? Int(this JsonObject? obj, string key) => Int(obj.Get(key));

        public static bool? Bool(this JsonObject? obj, string key) => Bool(obj.Get(key));

        public static string? Str(JsonNode? node) => node is JsonValue v
            ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString())
            : node?.ToJsonString();

        public static long? Int(JsonNode? node) => long.TryParse(Str(node)?.Trim().Trim('"'), out var n) ? n : null;

        public static bool? Bool(JsonNode? node) => Str(node)?.Trim().ToLowerInvariant() switch
        {
            "true" or "1" => true,
            "false" or "0" => false,
            _ => null
        };

        /// <summary>Numbers of a value given as a JSON array, a single value or a comma list.</summary>
        public static List<long> Ints(JsonNode? node) => node is JsonArray a
            ? a.Select(Int).Where(n => n.HasValue).Select(n => n!.Value).ToList()
            : (Str(node) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => long.TryParse(s.Trim('[', ']', '"'), out var n) ? (long?)n : null).Where(n => n.HasValue).Select(n => n!.Value).ToList();

        public static string? Query(this HttpRequest request, string key)
        {
            var value = request.Query[key].ToString().Trim();
            return value.Length == 0 ? null : value;
        }

        public static long? QueryInt(this HttpRequest request, string key) => long.TryParse(request.Query(key), out var n) ? n : null;

        public static bool QueryTrue(this HttpRequest request, string key) => string.Equals(request.Query(key), "true", StringComparison.OrdinalIgnoreCase);

        public static long UserId(this HttpContext context) => (long)context.Items["UserId"]!;

        public static IResult Error(string code, string message, int status = 400) =>
            Results.Json(new { errorCode = code, message }, statusCode: status);

        /// <summary>A page of records: skip/take from the query (no request or no take: all).</summary>
        public static IResult Page<T>(HttpRequest? request, IEnumerable<T> all)
        {
            var list = all.ToList();
            var skip = (int)Math.Clamp(request?.QueryInt("skip") ?? 0, 0, int.MaxValue);
            var take = (int)Math.Clamp(request?.QueryInt("take") ?? list.Count, 0, int.MaxValue);
            return Results.Json(new { skip, take, total = list.Count, records = list.Skip(skip).Take(take) });
        }
    }
}
