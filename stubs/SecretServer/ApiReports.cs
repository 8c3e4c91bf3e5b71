// Secret Server stand-in for this project: custom reports (/SecretServer/api/v1/reports). Report SQL runs read-only
// against the stand-in's own tables (see Db.cs for them and for how parameters such as @USER are bound).
using System.Text.Json.Nodes;

namespace SecretServerStandIn
{
    public static class ApiReports
    {
        public static void Map(RouteGroupBuilder api, Db db)
        {
            object Json(Dictionary<string, object?> r) => new
            {
                id = r["ReportId"], name = r["Name"], description = r["Description"], categoryId = r["CategoryId"], reportSql = r["ReportSql"], pageSize = r["PageSize"]
            };

            api.MapGet("/reports", (HttpRequest request) => Http.Page(request, db.Query("SELECT * FROM Reports ORDER BY ReportId").Select(Json)));

            async Task<IResult> Save(long? id, HttpRequest request)
            {
                var body = await Http.Body(request);
                var old = id.HasValue ? db.One("SELECT * FROM Reports WHERE ReportId = @id", new { id }) : null;
                if (id.HasValue && old == null)
                    return Http.Error("API_ReportNotFound", "Report " + id + " not found.");
                var args = new
                {
                    id = id ?? 0, now = Db.Now(),
                    name = body.Str("name") ?? old?["Name"] as string,
                    description = body.Str("description") ?? old?["Description"] as string,
                    categoryId = body.Int("categoryId") ?? old?["CategoryId"] as long?,
                    sql = body.Str("reportSql") ?? old?["ReportSql"] as string,
                    pageSize = body.Int("pageSize") ?? old?["PageSize"] as long?
                };
                if (string.IsNullOrWhiteSpace(args.name) || string.IsNullOrWhiteSpace(args.sql))
                    return Http.Error("API_ReportNameAndSqlRequired", "name and reportSql are required.");
                var newId = id ?? db.Insert("INSERT INTO Reports(Name, Description, CategoryId, ReportSql, PageSize, Created, LastModified) VALUES(@name, @description, @categoryId, @sql, @pageSize, @now, @now)", args);
                if (id.HasValue)
                    db.Exec("UPDATE Reports SET Name = @name, Description = @description, CategoryId = @categoryId, ReportSql = @sql, PageSize = @pageSize, LastModified = @now WHERE ReportId = @id", args);
                return Results.Json(Json(db.One("SELECT * FROM Reports WHERE ReportId = @newId", new { newId })!));
            }
            api.MapPost("/reports", (HttpRequest request) => Save(null, request));
            api.MapPut("/reports/{id:long}", (long id, HttpRequest request) => Save(id, request));

            api.MapPost("/reports/execute", async (HttpRequest request) =>
            {
                var body = await Http.Body(request);
                var sql = body.Str("previewSql");
                if (string.IsNullOrWhiteSpace(sql))
                {
                    var id = body.Int("id") ?? 0;
                    sql = db.Scalar("SELECT ReportSql FROM Reports WHERE ReportId = @id", new { id }) as string;
                    if (sql == null)
                        return Http.Error("API_ReportNotFound", "Report " + id + " not found.");
                }
                try
                {
                    // Secret Server runs report SQL on Microsoft SQL Server, but this stub runs it
                    // through SQLite, so SQL Server–only syntax such as SELECT TOP fails here and
                    // is returned as API_ReportSqlError instead of rows.
                    var (columns, rows) = db.Report(sql, Parameters(body.Get("parameters")));
                    return Results.Json(new { columns, rows });
                }
                catch (System.Data.SQLite.SQLiteException e)
                {
                    return Http.Error("API_ReportSqlError", e.Message);
                }
            });
        }

        /// <summary>Report parameters given as [{name, value}, ...] (or any two-property pairs) or as {NAME: value}.</summary>
        private static Dictionary<string, object?> Parameters(JsonNode? node)
        {
            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var pairs = node switch
            {
                JsonArray a => a.OfType<JsonObject>().Select(o => (
                    Name: o.Str("name") ?? o.Str("key") ?? o.Str("item1") ?? Http.Str(o.FirstOrDefault().Value),
                    Value: o.Has("value") ? o.Get("value") : o.Has("item2") ? o.Get("item2") : o.Skip(1).FirstOrDefault().Value)),
                JsonObject o => o.Select(p => (Name: (string?)p.Key, Value: p.Value)),
                _ => Enumerable.Empty<(string? Name, JsonNode? Value)>()
            };
            foreach (var (name, value) in pairs)
                if (!string.IsNullOrEmpty(name))
                    result[name.TrimStart('@', '#')] = Http.Int(value) is long n ? n : Http.Str(value);
            return result;
        }
    }
}
