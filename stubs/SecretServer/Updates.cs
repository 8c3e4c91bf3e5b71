// Secret Server stand-in for this project: the connector's update source (GET /SecretServer/updates/scim-connector,
// its setting UPDATE_CHECK_URL), which can't be had here either: it answers the newest connector release named by the
// setting LatestConnectorVersion as {"version": "x.y.z"}, or 404 when none is set.
namespace SecretServerStandIn
{
    public static class Updates
    {
        public static void Map(WebApplication app, IConfiguration config)
        {
            app.MapGet("/SecretServer/updates/scim-connector", () => Version.TryParse(config["LatestConnectorVersion"], out var version)
                ? Results.Json(new { version = version.ToString() })
                : Http.Error("API_ResourceNotFound", "No connector release is published here.", 404));
        }
    }
}
