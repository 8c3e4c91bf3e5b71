// Secret Server stand-in for this project: folders, folder permissions, secrets, templates, secret permissions,
// sites and secret access requests. Access runs as the caller: folder rights come from FolderPermissions (the
// caller's own or of a group it is in; a folder's creator becomes its Owner), secret rights from SecretPermissions
// and, when the secret inherits permissions, from its folder's SecretAccessRoleName.
using System.Text.Json.Nodes;

namespace SecretServerStandIn
{
    public static class ApiSecrets
    {
        private const string Mine = "(UserId = @uid OR GroupId IN (SELECT GroupId FROM UserGroups WHERE UserId = @uid))";
        private static readonly string[] FolderRoles = { "View", "Add Secret", "Edit", "Owner" };
        private static readonly string[] SecretRoles = { "List", "View", "Edit", "Owner" };

        public static void Map(RouteGroupBuilder api, Db db)
        {
            IResult FolderMissing(object? id) => Http.Error("API_FolderDoesNotExist", "Folder " + id + " does not exist.");
            IResult SecretMissing(object? id) => Http.Error("API_SecretNotFound", "Secret " + id + " not found.");
            IResult Denied() => Http.Error("API_AccessDenied", "Access denied.");
            Dictionary<string, object?>? Folder(long? id) => db.One("SELECT * FROM Folders WHERE FolderId = @id", new { id });
            Dictionary<string, object?>? Secret(long id) => db.One("SELECT * FROM Secrets WHERE SecretId = @id", new { id });

            // -1: no right; else index in FolderRoles / SecretRoles
            int FolderRank(long uid, object? folderId) => db.Query("SELECT FolderAccessRoleName AS R FROM FolderPermissions WHERE FolderId = @folderId AND " + Mine, new { uid, folderId })
                .Select(r => Array.IndexOf(FolderRoles, r["R"])).DefaultIfEmpty(-1).Max();
            int SecretRank(long uid, Dictionary<string, object?> s) => db.Query("SELECT SecretAccessRoleName AS R FROM SecretPermissions WHERE SecretId = @sid AND " + Mine
                    + " UNION ALL SELECT SecretAccessRoleName FROM FolderPermissions WHERE @inherit AND FolderId = @fid AND " + Mine,
                    new { uid, sid = s["SecretId"], fid = s["FolderId"], inherit = s["EnableInheritPermissions"] })
                .Select(r => Array.IndexOf(SecretRoles, r["R"])).DefaultIfEmpty(-1).Max();
            string? Role(string[] roles, string? name) => roles.FirstOrDefault(r => r.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

            // folders
            api.MapGet("/folders", (HttpRequest request) =>
            {
                var text = request.Query("filter.searchText") ?? "";
                var rows = db.Query("SELECT * FROM Folders WHERE instr(lower(FolderName), lower(@text)) > 0 AND FolderId IN (SELECT FolderId FROM FolderPermissions WHERE " + Mine + ") ORDER BY FolderId",
                    new { text, uid = request.HttpContext.UserId() });
                return Http.Page(request, rows.Select(FolderJson));
            });

            api.MapGet("/folders/{id:long}", (long id, HttpRequest request) => Folder(id) is not { } f ? FolderMissing(id)
                : FolderRank(request.HttpContext.UserId(), id) < 0 ? Denied() : Results.Json(FolderJson(f)));

            async Task<IResult> SaveFolder(long? id, HttpRequest request)
            {
                var body = await Http.Body(request);
                var uid = request.HttpContext.UserId();
                var folder = id.HasValue ? Folder(id) : null;
                if (id.HasValue && folder == null)
                    return FolderMissing(id);
                if (folder != null && FolderRank(uid, id) < 2)
                    return Denied();
                var name = body.Str("folderName")?.Trim() ?? folder?["FolderName"] as string;
                var parentId = body.Int("parentFolderId") ?? (long?)folder?["ParentFolderId"] ?? -1;
                parentId = parentId <= 0 ? -1 : parentId;
                if (string.IsNullOrEmpty(name))
                    return Http.Error("API_FolderNameRequired", "folderName is required.");
                var parent = Folder(parentId);
                if (parentId > 0 && parent == null)
                    return FolderMissing(parentId);
                if (parentId > 0 && parentId != (long?)folder?["ParentFolderId"] && FolderRank(uid, parentId) < 2 || parentId == id)
                    return Denied();
                const string exists = "A folder with this name already exists at this level.";
                if (db.Scalar("SELECT COUNT(*) FROM Folders WHERE FolderName = @name COLLATE NOCASE AND ParentFolderId = @parentId AND FolderId <> @fid", new { name, parentId, fid = id ?? 0 }) is long n && n > 0)
                    return Http.Error(exists, exists);
                var args = new
                {
                    name, parentId, fid = id ?? 0, uid, now = Db.Now(),
                    path = (parent?["FolderPath"] as string ?? "") + "\\" + name,
                    type = body.Int("folderTypeId") ?? (long?)folder?["FolderTypeId"] ?? 1,
                    inherit = body.Bool("inheritPermissions") ?? (bool?)folder?["InheritPermissions"] ?? false,
                    policy = body.Bool("inheritSecretPolicy") ?? (bool?)folder?["InheritSecretPolicy"] ?? false
                };
                var newId = db.Tx(() =>
                {
                    if (id.HasValue)
                    {
                        db.Exec("UPDATE Folders SET FolderName = @name, ParentFolderId = @parentId, FolderPath = @path, FolderTypeId = @type, InheritPermissions = @inherit, InheritSecretPolicy = @policy, LastModified = @now WHERE FolderId = @fid", args);
                        return id.Value;
                    }
                    var fid = db.Insert("INSERT INTO Folders(FolderName, ParentFolderId, FolderPath, FolderTypeId, InheritPermissions, InheritSecretPolicy, Created, LastModified) VALUES(@name, @parentId, @path, @type, @inherit, @policy, @now, @now)", args);
                    db.Exec("INSERT INTO FolderPermissions(FolderId, UserId, FolderAccessRoleName, SecretAccessRoleName, Created, LastModified) VALUES(@fid, @uid, 'Owner', 'Owner', @now, @now)", new { fid, uid, now = args.now });
                    return fid;
                });
                return Results.Json(FolderJson(Folder(newId)!));
            }
            api.MapPost("/folders", (HttpRequest request) => SaveFolder(null, request));
            api.MapPut("/folders/{id:long}", (long id, HttpRequest request) => SaveFolder(id, request));

            api.MapDelete("/folders/{id:long}", (long id, HttpRequest request) =>
            {
                if (Folder(id) == null)
                    return FolderMissing(id);
                if (FolderRank(request.HttpContext.UserId(), id) < 3)
                    return Denied();
                if (db.Scalar("SELECT (SELECT COUNT(*) FROM Folders WHERE ParentFolderId = @id) + (SELECT COUNT(*) FROM Secrets WHERE FolderId = @id AND Active = 1)", new { id }) is long n && n > 0)
                    return Http.Error("API_FolderNotEmpty", "Folder " + id + " still holds folders or secrets.");
                db.Exec("DELETE FROM FolderPermissions WHERE FolderId = @id; DELETE FROM Folders WHERE FolderId = @id;", new { id });
                return Results.Json(new { id, objectType = "Folder" });
            });

            // folder permissions and secret permissions: one shape, keyed by folder or secret
            void Permissions(string route, string table, string idColumn, string key, string keyColumn, bool folders)
            {
                var select = $"SELECT p.*, u.UserName, g.Name AS GroupName FROM {table} p LEFT JOIN Users u ON u.UserId = p.UserId LEFT JOIN Groups g ON g.GroupId = p.GroupId";
                object Json(Dictionary<string, object?> p) => folders
                    ? new { id = p[idColumn], folderId = p["FolderId"], groupId = p["GroupId"], groupName = p["GroupName"], userId = p["UserId"], userName = p["UserName"], folderAccessRoleName = p["FolderAccessRoleName"], secretAccessRoleName = p["SecretAccessRoleName"] }
                    : new { id = p[idColumn], secretId = p["SecretId"], groupId = p["GroupId"], groupName = p["GroupName"], userId = p["UserId"], userName = p["UserName"], secretAccessRoleName = p["SecretAccessRoleName"] };
                Dictionary<string, object?>? One(long id) => db.One(select + $" WHERE p.{idColumn} = @id", new { id });
                IResult? Missing(object? targetId) => folders ? (Folder((long?)targetId) == null ? FolderMissing(targetId) : null) : (targetId is not long sid || Secret(sid) == null ? SecretMissing(targetId) : null);
                bool IsOwner(long uid, object? targetId) => folders ? FolderRank(uid, targetId) == 3 : SecretRank(uid, Secret((long)targetId!)!) == 3;

                api.MapGet(route, (HttpRequest request) =>
                {
                    var targetId = request.QueryInt("filter." + key);
                    if (targetId.HasValue && Missing(targetId) is { } missing)
                        return missing;
                    var rows = db.Query(select + $" WHERE (@target IS NULL OR p.{keyColumn} = @target) AND (@user IS NULL OR p.UserId = @user) AND (@group IS NULL OR p.GroupId = @group) ORDER BY 1",
                        new { target = targetId, user = request.QueryInt("filter.userId"), group = request.QueryInt("filter.groupId") });
                    return Http.Page(request, rows.Select(Json));
                });

                api.MapGet(route + "/{id:long}", (long id) => One(id) is { } p ? Results.Json(Json(p)) : Http.Error("API_PermissionNotFound", "Permission " + id + " not found."));

                async Task<IResult> Save(long? id, HttpRequest request)
                {
                    var body = await Http.Body(request);
                    var old = id.HasValue ? One(id.Value) : null;
                    if (id.HasValue && old == null)
                        return Http.Error("API_PermissionNotFound", "Permission " + id + " not found.");
                    var targetId = old?[keyColumn] ?? (object?)body.Int(key);
                    if (Missing(targetId) is { } missing)
                        return missing;
                    if (!IsOwner(request.HttpContext.UserId(), targetId))
                        return Denied();
                    var userId = old == null ? body.Int("userId") : (long?)old["UserId"];
                    var groupId = old == null ? body.Int("groupId") : (long?)old["GroupId"];
                    if ((userId == null) == (groupId == null))
                        return Http.Error("API_UserOrGroupRequired", "Give either userId or groupId.");
                    if (userId != null && db.One("SELECT UserId FROM Users WHERE UserId = @userId", new { userId }) == null)
                        return Http.Error("API_UserNotFound", "User " + userId + " not found.");
                    if (groupId != null && db.One("SELECT GroupId FROM Groups WHERE GroupId = @groupId", new { groupId }) == null)
                        return Http.Error("API_GroupNotFound", "Group " + groupId + " not found.");
                    var secretRole = Role(SecretRoles, body.Str("secretAccessRoleName") ?? old?["SecretAccessRoleName"] as string);
                    var folderRole = folders ? Role(FolderRoles, body.Str("folderAccessRoleName") ?? old?["FolderAccessRoleName"] as string) : "";
                    if (secretRole == null || folderRole == null)
                        return Http.Error("API_InvalidRoleName", "Unknown access role name.");
                    var args = new { id = id ?? 0, target = targetId, userId, groupId, secretRole, folderRole, now = Db.Now() };
                    if (old == null && db.Scalar($"SELECT COUNT(*) FROM {table} WHERE {keyColumn} = @target AND (UserId = @userId OR GroupId = @groupId)", args) is long n && n > 0)
                        return Http.Error("API_DuplicatePermission", "This user or group already has a permission here.");
                    var newId = id ?? db.Insert(folders
                        ? "INSERT INTO FolderPermissions(FolderId, UserId, GroupId, FolderAccessRoleName, SecretAccessRoleName, Created, LastModified) VALUES(@target, @userId, @groupId, @folderRole, @secretRole, @now, @now)"
                        : "INSERT INTO SecretPermissions(SecretId, UserId, GroupId, SecretAccessRoleName, Created, LastModified) VALUES(@target, @userId, @groupId, @secretRole, @now, @now)", args);
                    if (id.HasValue)
                        db.Exec(folders
                            ? "UPDATE FolderPermissions SET FolderAccessRoleName = @folderRole, SecretAccessRoleName = @secretRole, LastModified = @now WHERE FolderPermissionId = @id"
                            : "UPDATE SecretPermissions SET SecretAccessRoleName = @secretRole, LastModified = @now WHERE SecretPermissionId = @id", args);
                    return Results.Json(Json(One(newId)!));
                }
                api.MapPost(route, (HttpRequest request) => Save(null, request));
                api.MapPut(route + "/{id:long}", (long id, HttpRequest request) => Save(id, request));

                api.MapDelete(route + "/{id:long}", (long id, HttpRequest request) =>
                {
                    var old = One(id);
                    if (old == null)
                        return Http.Error("API_PermissionNotFound", "Permission " + id + " not found.");
                    if (!IsOwner(request.HttpContext.UserId(), old[keyColumn]))
                        return Denied();
                    db.Exec($"DELETE FROM {table} WHERE {idColumn} = @id", new { id });
                    return Results.Json(new { id, objectType = folders ? "FolderPermission" : "SecretPermission" });
                });
            }
            Permissions("/folder-permissions", "FolderPermissions", "FolderPermissionId", "folderId", "FolderId", true);
            Permissions("/secret-permissions", "SecretPermissions", "SecretPermissionId", "secretId", "SecretId", false);

            // templates and sites
            api.MapGet("/secret-templates/{id:long}", (long id) => db.One("SELECT * FROM SecretTemplates WHERE SecretTemplateId = @id", new { id }) is not { } t
                ? Http.Error("API_SecretTemplateNotFound", "Secret template " + id + " not found.")
                : Results.Json(new
                {
                    id, name = t["Name"],
                    fields = db.Query("SELECT * FROM TemplateFields WHERE SecretTemplateId = @id ORDER BY SortOrder", new { id }).Select(f => new
                    {
                        secretTemplateFieldId = f["FieldId"], name = f["Name"], displayName = f["Name"], description = f["Description"], fieldSlugName = f["Slug"],
                        isUrl = f["IsUrl"], isPassword = f["IsPassword"], isNotes = f["IsNotes"], isFile = f["IsFile"], isRequired = f["IsRequired"], sortOrder = f["SortOrder"]
                    })
                }));

            api.MapGet("/sites", () => Results.Json(db.Query("SELECT * FROM Sites ORDER BY SiteId").Select(s => new { siteId = s["SiteId"], siteName = s["SiteName"], active = s["Active"] })));

            // secrets
            object SecretJson(Dictionary<string, object?> s) => new
            {
                id = s["SecretId"], name = s["Name"], folderId = s["FolderId"], secretTemplateId = s["SecretTemplateId"], secretTemplateName = s["TemplateName"],
                siteId = s["SiteId"], active = s["Active"], enableInheritPermissions = s["EnableInheritPermissions"],
                isRestricted = !string.IsNullOrEmpty(s["RequireApprovalType"] as string), requiresApprovalForAccess = !string.IsNullOrEmpty(s["RequireApprovalType"] as string),
                lastHeartBeatCheck = s["Created"], lastPasswordChangeAttempt = s["LastModified"],
                items = Items(db, (long)s["SecretTemplateId"]!, (long)s["SecretId"]!)
            };
            Dictionary<string, object?>? SecretRow(long id) => db.One("SELECT s.*, t.Name AS TemplateName FROM Secrets s LEFT JOIN SecretTemplates t ON t.SecretTemplateId = s.SecretTemplateId WHERE s.SecretId = @id", new { id });

            api.MapGet("/secrets", (HttpRequest request) =>
            {
                var rows = db.Query("SELECT s.*, t.Name AS TemplateName FROM Secrets s LEFT JOIN SecretTemplates t ON t.SecretTemplateId = s.SecretTemplateId WHERE s.Active = 1 AND (@folderId IS NULL OR s.FolderId = @folderId) AND (@restricted OR ifnull(s.RequireApprovalType, '') = '') AND instr(lower(s.Name), lower(@text)) > 0 ORDER BY s.SecretId",
                    new { folderId = request.QueryInt("filter.folderId"), restricted = request.QueryTrue("filter.includeRestricted"), text = request.Query("filter.searchText") ?? "" });
                return Http.Page(request, rows.Where(s => SecretRank(request.HttpContext.UserId(), s) >= 0).Select(s => new
                {
                    id = s["SecretId"], name = s["Name"], folderId = s["FolderId"], siteId = s["SiteId"], secretTemplateId = s["SecretTemplateId"], secretTemplateName = s["TemplateName"],
                    active = s["Active"], isRestricted = !string.IsNullOrEmpty(s["RequireApprovalType"] as string)
                }));
            });

            api.MapGet("/secrets/stub", (HttpRequest request) =>
            {
                var templateId = request.QueryInt("secretTemplateId") ?? 0;
                var template = db.One("SELECT * FROM SecretTemplates WHERE SecretTemplateId = @templateId", new { templateId });
                return template == null ? Http.Error("API_SecretTemplateNotFound", "Secret template " + templateId + " not found.")
                    : Results.Json(new { id = 0, name = (string?)null, secretTemplateId = templateId, secretTemplateName = template["Name"], folderId = request.QueryInt("folderId") ?? -1, siteId = 1, active = true, enableInheritPermissions = true, items = Items(db, templateId, 0) });
            });

            api.MapGet("/secrets/{id:long}", (long id, HttpRequest request) =>
            {
                var secret = SecretRow(id);
                if (secret == null)
                    return SecretMissing(id);
                var uid = request.HttpContext.UserId();
                var rank = SecretRank(uid, secret);
                if (rank < 1)
                    return Denied();
                if (!string.IsNullOrEmpty(secret["RequireApprovalType"] as string) && rank < 3
                    && db.Scalar("SELECT COUNT(*) FROM SecretApprovers WHERE SecretId = @id AND UserId = @uid", new { id, uid }) is long n && n == 0)
                    return Http.Error("API_SecretAccessApprovalDenied", "Access to this secret requires approval.");
                return Results.Json(SecretJson(secret));
            });

            async Task<IResult> SaveSecret(long? id, HttpRequest request)
            {
                var body = await Http.Body(request);
                var uid = request.HttpContext.UserId();
                var old = id.HasValue ? Secret(id.Value) : null;
                if (id.HasValue && old == null)
                    return SecretMissing(id);
                if (old != null && SecretRank(uid, old) < 2)
                    return Denied();
                var name = body.Str("name")?.Trim() ?? old?["Name"] as string;
                var templateId = old?["SecretTemplateId"] as long? ?? body.Int("secretTemplateId") ?? 0;
                var folderId = body.Int("folderId") ?? old?["FolderId"] as long? ?? -1;
                folderId = folderId <= 0 ? -1 : folderId;
                if (string.IsNullOrEmpty(name))
                    return Http.Error("API_SecretNameRequired", "name is required.");
                if (db.One("SELECT SecretTemplateId FROM SecretTemplates WHERE SecretTemplateId = @templateId", new { templateId }) == null)
                    return Http.Error("API_SecretTemplateNotFound", "Secret template " + templateId + " not found.");
                if (folderId > 0 && Folder(folderId) == null)
                    return FolderMissing(folderId);
                if (folderId > 0 && folderId != old?["FolderId"] as long? && FolderRank(uid, folderId) < 1)
                    return Denied();
                var fields = db.Query("SELECT FieldId, Name, Slug FROM TemplateFields WHERE SecretTemplateId = @templateId", new { templateId });
                var args = new
                {
                    sid = id ?? 0, name, templateId, folderId, uid, now = Db.Now(),
                    siteId = body.Int("siteId") is > 0 and var site ? site : old?["SiteId"] as long? ?? 1,
                    active = body.Bool("active") ?? old?["Active"] as bool? ?? true,
                    inherit = body.Bool("enableInheritPermissions") ?? old?["EnableInheritPermissions"] as bool? ?? true
                };
                var newId = db.Tx(() =>
                {
                    var sid = id ?? db.Insert("INSERT INTO Secrets(Name, FolderId, SecretTemplateId, SiteId, Active, EnableInheritPermissions, CreatedBy, Created, LastModified) VALUES(@name, @folderId, @templateId, @siteId, @active, @inherit, @uid, @now, @now)", args);
                    if (id.HasValue)
                        db.Exec("UPDATE Secrets SET Name = @name, FolderId = @folderId, SiteId = @siteId, Active = @active, EnableInheritPermissions = @inherit, LastModified = @now WHERE SecretId = @sid", args);
                    if (id.HasValue && folderId <= 0 && old!["FolderId"] is long oldFolderId and > 0 && old["EnableInheritPermissions"] is true)
                        db.Exec("INSERT INTO SecretPermissions(SecretId, GroupId, UserId, SecretAccessRoleName, Created, LastModified) SELECT @sid, GroupId, UserId, SecretAccessRoleName, @now, @now FROM FolderPermissions WHERE FolderId = @oldFolderId", new { sid, oldFolderId, now = args.now });
                    else if (!args.inherit || folderId <= 0)
                        db.Exec("INSERT INTO SecretPermissions(SecretId, UserId, SecretAccessRoleName, Created, LastModified) VALUES(@sid, @uid, 'Owner', @now, @now)", new { sid, uid, now = args.now });
                    foreach (var item in (body.Get("items") as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var field = fields.FirstOrDefault(f => Equals(f["FieldId"], item.Int("fieldId")))
                            ?? fields.FirstOrDefault(f => string.Equals(f["Name"] as string, item.Str("fieldName"), StringComparison.OrdinalIgnoreCase) || string.Equals(f["Slug"] as string, item.Str("slug"), StringComparison.OrdinalIgnoreCase));
                        if (field == null)
                            continue;
                        db.Exec("DELETE FROM SecretItems WHERE SecretId = @sid AND FieldId = @fieldId; INSERT INTO SecretItems(SecretId, FieldId, ItemValue) VALUES(@sid, @fieldId, @value);",
                            new { sid, fieldId = field["FieldId"], value = item.Str("itemValue") });
                    }
                    return sid;
                });
                return Results.Json(SecretJson(SecretRow(newId)!));
            }
            api.MapPost("/secrets", (HttpRequest request) => SaveSecret(null, request));
            api.MapPut("/secrets/{id:long}", (long id, HttpRequest request) => SaveSecret(id, request));

            api.MapDelete("/secrets/{id:long}", (long id, HttpRequest request) =>
            {
                var secret = Secret(id);
                if (secret == null)
                    return SecretMissing(id);
                if (SecretRank(request.HttpContext.UserId(), secret) < 2)
                    return Denied();
                db.Exec("UPDATE Secrets SET Active = 0, LastModified = @now WHERE SecretId = @id", new { id, now = Db.Now() });
                return Results.Json(new { id, objectType = "Secret" });
            });

            api.MapPatch("/secrets/{id:long}/general", async (long id, HttpRequest request) =>
            {
                var body = await Http.Body(request);
                var secret = Secret(id);
                if (secret == null)
                    return SecretMissing(id);
                var uid = request.HttpContext.UserId();
                var folder = (body.Get("data") as JsonObject).Get("folder") as JsonObject ?? body.Get("folder") as JsonObject ?? body;
                var folderId = folder.Int("value");
                if (folderId > 0 && Folder(folderId) == null)
                    return FolderMissing(folderId);
                if (SecretRank(uid, secret) < 2 || folderId > 0 && FolderRank(uid, folderId) < 1)
                    return Denied();
                if (folderId.HasValue)
                    db.Exec("UPDATE Secrets SET FolderId = @folderId, LastModified = @now WHERE SecretId = @id", new { id, folderId = folderId <= 0 ? -1 : folderId, now = Db.Now() });
                return Results.Json(SecretJson(SecretRow(id)!));
            });

            api.MapPut("/secrets/{id:long}/security-approval", async (long id, HttpRequest request) =>
            {
                var data = (await Http.Body(request)).Get("data") as JsonObject;
                var secret = Secret(id);
                if (secret == null)
                    return SecretMissing(id);
                if (SecretRank(request.HttpContext.UserId(), secret) < 3)
                    return Denied();
                var approvers = (data.Get("approvers") as JsonObject).Get("value");
                var type = data.Get("requireApprovalType") is JsonObject t ? t.Str("value") : secret["RequireApprovalType"] as string;
                db.Tx(() =>
                {
                    db.Exec("UPDATE Secrets SET RequireApprovalType = @type, LastModified = @now WHERE SecretId = @id", new { id, type, now = Db.Now() });
                    if (approvers != null)
                        db.Exec("DELETE FROM SecretApprovers WHERE SecretId = @id", new { id });
                    return Http.Ints(approvers).Sum(uid => db.Exec("INSERT INTO SecretApprovers(SecretId, UserId) VALUES(@id, @uid)", new { id, uid }));
                });
                return Results.Json(new
                {
                    secretId = id, requireApprovalType = db.Scalar("SELECT RequireApprovalType FROM Secrets WHERE SecretId = @id", new { id }),
                    approvers = db.Query("SELECT UserId FROM SecretApprovers WHERE SecretId = @id", new { id }).Select(a => a["UserId"])
                });
            });

            // secret access requests (the caller's own)
            object RequestJson(Dictionary<string, object?> r) => new { id = r["SecretAccessRequestId"], secretId = r["SecretId"], requestingUserId = r["UserId"], status = r["Status"], requestComment = r["RequestComment"], startDate = r["StartDate"], expirationDate = r["ExpirationDate"] };

            api.MapPost("/secret-access-requests", async (HttpRequest request) =>
            {
                var body = await Http.Body(request);
                var secretId = body.Int("secretId") ?? 0;
                if (Secret(secretId) == null)
                    return SecretMissing(secretId);
                var id = db.Insert("INSERT INTO SecretAccessRequests(SecretId, UserId, Status, RequestComment, StartDate, ExpirationDate, Created) VALUES(@secretId, @uid, 'Pending', @comment, @start, @end, @now)",
                    new { secretId, uid = request.HttpContext.UserId(), comment = body.Str("requestComment"), start = body.Str("startDate"), end = body.Str("expirationDate"), now = Db.Now() });
                return Results.Json(RequestJson(db.One("SELECT * FROM SecretAccessRequests WHERE SecretAccessRequestId = @id", new { id })!));
            });

            api.MapGet("/secret-access-requests/secrets/{id:long}", (long id, HttpRequest request) => Secret(id) == null ? SecretMissing(id)
                : Http.Page(request, db.Query("SELECT * FROM SecretAccessRequests WHERE SecretId = @id AND UserId = @uid ORDER BY 1", new { id, uid = request.HttpContext.UserId() }).Select(RequestJson)));
        }

        private static object FolderJson(Dictionary<string, object?> f) => new
        {
            id = f["FolderId"], folderName = f["FolderName"], folderPath = f["FolderPath"], parentFolderId = f["ParentFolderId"],
            folderTypeId = f["FolderTypeId"], inheritPermissions = f["InheritPermissions"], inheritSecretPolicy = f["InheritSecretPolicy"]
        };

        /// <summary>The template's fields with the secret's values (secretId 0: empty values, as a stub).</summary>
        private static IEnumerable<object> Items(Db db, long templateId, long secretId) => db.Query(
            "SELECT f.*, i.SecretItemId, i.ItemValue, i.FileAttachmentId, i.Filename FROM TemplateFields f LEFT JOIN SecretItems i ON i.FieldId = f.FieldId AND i.SecretId = @secretId WHERE f.SecretTemplateId = @templateId ORDER BY f.SortOrder",
            new { templateId, secretId }).Select(f => new
            {
                itemId = f["SecretItemId"], fieldId = f["FieldId"], fieldName = f["Name"], slug = f["Slug"], fieldDescription = f["Description"],
                itemValue = f["ItemValue"] ?? "", fileAttachmentId = f["FileAttachmentId"], filename = f["Filename"],
                isFile = f["IsFile"], isNotes = f["IsNotes"], isPassword = f["IsPassword"], isList = f["IsList"], listType = f["ListType"]
            });
    }
}
