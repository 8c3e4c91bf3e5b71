// Secret Server stand-in for this project: users, groups, memberships and roles (/SecretServer/api/v1/users|groups|roles).
namespace SecretServerStandIn
{
    public static class ApiDirectory
    {
        public static void Map(RouteGroupBuilder api, Db db)
        {
            IResult UserNotFound(long id) => Http.Error("API_UserNotFound", "User " + id + " not found.");
            IResult GroupNotFound(long id) => Http.Error("API_GroupNotFound", "Group " + id + " not found.");
            Dictionary<string, object?>? User(long id) => db.One("SELECT * FROM Users WHERE UserId = @id", new { id });
            Dictionary<string, object?>? Group(long id) => db.One("SELECT * FROM Groups WHERE GroupId = @id", new { id });

            // users
            api.MapGet("/users", (HttpRequest request) =>
            {
                var text = request.Query("filter.searchText") ?? "";
                var inactive = request.QueryTrue("filter.includeInactive");
                var rows = db.Query("SELECT * FROM Users WHERE (@inactive OR Enabled = 1) AND (@text = '' OR instr(lower(UserName), lower(@text)) > 0 OR instr(lower(DisplayName), lower(@text)) > 0 OR instr(lower(ifnull(EmailAddress, '')), lower(@text)) > 0) ORDER BY UserId",
                    new { inactive, text });
                return Http.Page(request, rows.Select(UserJson));
            });

            api.MapGet("/users/current", (HttpRequest request) =>
            {
                var user = User(request.HttpContext.UserId())!;
                var permissions = db.Query("SELECT DISTINCT rp.Name FROM RolePermissions rp JOIN Roles r ON r.RoleId = rp.RoleId AND r.Enabled = 1 JOIN GroupRoles gr ON gr.RoleId = r.RoleId JOIN UserGroups ug ON ug.GroupId = gr.GroupId WHERE ug.UserId = @id ORDER BY rp.Name",
                    new { id = request.HttpContext.UserId() });
                var json = System.Text.Json.JsonSerializer.SerializeToNode(UserJson(user))!.AsObject();
                json["permissions"] = System.Text.Json.JsonSerializer.SerializeToNode(permissions.Select(p => new { name = p["Name"] }));
                return Results.Json(json);
            });

            api.MapGet("/users/{id:long}", (long id) => User(id) is { } u ? Results.Json(UserJson(u)) : UserNotFound(id));

            api.MapPost("/users", async (HttpRequest request) =>
            {
                var body = await Http.Body(request);
                var userName = body.Str("userName")?.Trim();
                if (string.IsNullOrEmpty(userName))
                    return Http.Error("API_UserNameRequired", "userName is required.");
                if (db.Scalar("SELECT COUNT(*) FROM Users WHERE UserName = @userName COLLATE NOCASE", new { userName }) is long n && n > 0)
                    return Http.Error("API_DuplicateUserName", "A user with the username " + userName + " already exists.");
                var id = db.CreateUser(userName, body.Str("displayName"), body.Str("emailAddress"),
                    body.Str("password") ?? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
                    body.Bool("enabled") ?? true, body.Bool("isApplicationAccount") ?? false);
                return Results.Json(UserJson(User(id)!));
            });

            api.MapPut("/users/{id:long}", async (long id, HttpRequest request) =>
            {
                var body = await Http.Body(request);
                var user = User(id);
                if (user == null)
                    return UserNotFound(id);
                var userName = body.Str("userName")?.Trim() ?? (string)user["UserName"]!;
                if (db.Scalar("SELECT COUNT(*) FROM Users WHERE UserName = @userName COLLATE NOCASE AND UserId <> @id", new { userName, id }) is long n && n > 0)
                    return Http.Error("API_DuplicateUserName", "A user with the username " + userName + " already exists.");
                db.Tx(() =>
                {
                    db.Exec("UPDATE Users SET UserName = @userName, DisplayName = @displayName, EmailAddress = @email, Enabled = @enabled, LastModified = @now WHERE UserId = @id",
                        new
                        {
                            userName, id, now = Db.Now(),
                            displayName = body.Has("displayName") ? body.Str("displayName") : user["DisplayName"],
                            email = body.Has("emailAddress") ? body.Str("emailAddress") : user["EmailAddress"],
                            enabled = body.Bool("enabled") ?? (bool)user["Enabled"]!
                        });
                    if (!string.IsNullOrEmpty(body.Str("password")))
                        db.Exec("UPDATE Users SET PasswordHash = @hash WHERE UserId = @id", new { hash = Db.Hash(body.Str("password")!), id });
                    return db.Exec("UPDATE Groups SET Name = @userName WHERE GroupId = @gid", new { userName, gid = user["PersonalGroupId"] });
                });
                return Results.Json(UserJson(User(id)!));
            });

            api.MapDelete("/users/{id:long}", (long id, HttpRequest request) =>
            {
                var user = User(id);
                if (user == null)
                    return UserNotFound(id);
                if (id == request.HttpContext.UserId())
                    return Http.Error("API_CannotDeleteSelf", "You cannot delete your own user.");
                db.Tx(() => db.Exec(@"DELETE FROM UserGroups WHERE UserId = @id OR GroupId = @gid; DELETE FROM GroupRoles WHERE GroupId = @gid; DELETE FROM Groups WHERE GroupId = @gid;
                    DELETE FROM FolderPermissions WHERE UserId = @id OR GroupId = @gid; DELETE FROM SecretPermissions WHERE UserId = @id OR GroupId = @gid;
                    DELETE FROM SecretApprovers WHERE UserId = @id; DELETE FROM Users WHERE UserId = @id;", new { id, gid = user["PersonalGroupId"] }));
                return Results.Json(new { id, objectType = "User" });
            });

            api.MapGet("/users/{id:long}/groups", (long id, HttpRequest request) => User(id) == null ? UserNotFound(id)
                : Http.Page(request, db.Query(MembershipSql + " WHERE ug.UserId = @id AND g.IsPersonal = 0 ORDER BY g.GroupId", new { id }).Select(MembershipJson)));

            IResult UserRoles(long id) => Http.Page(null, db.Query("SELECT r.RoleId, r.Name FROM GroupRoles gr JOIN Roles r ON r.RoleId = gr.RoleId JOIN Users u ON u.PersonalGroupId = gr.GroupId WHERE u.UserId = @id ORDER BY r.RoleId", new { id })
                .Select(r => new { roleId = r["RoleId"], name = r["Name"] }));

            api.MapGet("/users/{id:long}/roles", (long id) => User(id) == null ? UserNotFound(id) : UserRoles(id));

            async Task<IResult> ChangeUserRoles(long id, HttpRequest request, bool add)
            {
                var user = User(id);
                if (user == null)
                    return UserNotFound(id);
                var roleIds = Http.Ints((await Http.Body(request)).Get("roleIds"));
                foreach (var roleId in roleIds)
                    if (db.One("SELECT RoleId FROM Roles WHERE RoleId = @roleId", new { roleId }) == null)
                        return Http.Error("API_RoleNotFound", "Role " + roleId + " not found.");
                db.Tx(() => roleIds.Sum(roleId => db.Exec(add
                    ? "INSERT OR IGNORE INTO GroupRoles(GroupId, RoleId, Created) VALUES(@gid, @roleId, @now)"
                    : "DELETE FROM GroupRoles WHERE GroupId = @gid AND RoleId = @roleId", new { gid = user["PersonalGroupId"], roleId, now = Db.Now() })));
                return UserRoles(id);
            }
            api.MapPost("/users/{id:long}/roles", (long id, HttpRequest request) => ChangeUserRoles(id, request, true));
            api.MapDelete("/users/{id:long}/roles", (long id, HttpRequest request) => ChangeUserRoles(id, request, false));

            // groups
            api.MapGet("/groups/{id:long}", (long id) => Group(id) is { } g ? Results.Json(GroupJson(g)) : GroupNotFound(id));

            async Task<IResult> SaveGroup(long? id, HttpRequest request)
            {
                var body = await Http.Body(request);
                var group = id.HasValue ? Group(id.Value) : null;
                if (id.HasValue && group == null)
                    return GroupNotFound(id.Value);
                var name = body.Str("name")?.Trim() ?? group?["Name"] as string;
                if (string.IsNullOrEmpty(name))
                    return Http.Error("API_GroupNameRequired", "name is required.");
                if (group != null && (bool)group["IsPersonal"]!)
                    return Http.Error("API_GroupNotEditable", "A personal group cannot be changed.");
                if (db.Scalar("SELECT COUNT(*) FROM Groups WHERE Name = @name COLLATE NOCASE AND IsPersonal = 0 AND GroupId <> @gid", new { name, gid = id ?? 0 }) is long n && n > 0)
                    return Http.Error("API_DuplicateGroupName", "A group with the name " + name + " already exists.");
                var args = new { name, gid = id ?? 0, now = Db.Now(), enabled = body.Bool("enabled") ?? (bool?)group?["Enabled"] ?? true, owners = body.Bool("hasGroupOwners") ?? (bool?)group?["HasGroupOwners"] ?? false };
                var newId = id ?? db.Insert("INSERT INTO Groups(Name, Enabled, IsPersonal, SystemGroup, HasGroupOwners, Created, LastModified) VALUES(@name, @enabled, 0, 0, @owners, @now, @now)", args);
                if (id.HasValue)
                    db.Exec("UPDATE Groups SET Name = @name, Enabled = @enabled, HasGroupOwners = @owners, LastModified = @now WHERE GroupId = @gid", args);
                return Results.Json(GroupJson(Group(newId)!));
            }
            api.MapPost("/groups", (HttpRequest request) => SaveGroup(null, request));
            api.MapPut("/groups/{id:long}", (long id, HttpRequest request) => SaveGroup(id, request));

            api.MapDelete("/groups/{id:long}", (long id) =>
            {
                var group = Group(id);
                if (group == null)
                    return GroupNotFound(id);
                if ((bool)group["IsPersonal"]! || (bool)group["SystemGroup"]!)
                    return Http.Error("API_GroupNotEditable", "The group " + group["Name"] + " cannot be deleted.");
                db.Tx(() => db.Exec("DELETE FROM UserGroups WHERE GroupId = @id; DELETE FROM GroupRoles WHERE GroupId = @id; DELETE FROM FolderPermissions WHERE GroupId = @id; DELETE FROM SecretPermissions WHERE GroupId = @id; DELETE FROM Groups WHERE GroupId = @id;", new { id }));
                return Results.Json(new { id, objectType = "Group" });
            });

            api.MapGet("/groups/{id:long}/users", (long id, HttpRequest request) => Group(id) == null ? GroupNotFound(id)
                : Http.Page(request, db.Query(MembershipSql + " WHERE ug.GroupId = @id ORDER BY u.UserId", new { id }).Select(MembershipJson)));

            api.MapPost("/groups/{id:long}/users", async (long id, HttpRequest request) =>
            {
                var group = Group(id);
                if (group == null)
                    return GroupNotFound(id);
                var userId = (await Http.Body(request)).Int("userId") ?? 0;
                if (User(userId) == null)
                    return UserNotFound(userId);
                if ((bool)group["IsPersonal"]!)
                    return Http.Error("API_GroupNotEditable", "Members of a personal group cannot be changed.");
                db.Exec("INSERT OR IGNORE INTO UserGroups(UserId, GroupId, Created) VALUES(@userId, @id, @now)", new { userId, id, now = Db.Now() });
                return Results.Json(MembershipJson(db.One(MembershipSql + " WHERE ug.GroupId = @id AND ug.UserId = @userId", new { id, userId })!));
            });

            api.MapDelete("/groups/{id:long}/users/{userId:long}", (long id, long userId) =>
            {
                var group = Group(id);
                if (group == null)
                    return GroupNotFound(id);
                if ((bool)group["IsPersonal"]! || (bool)group["SystemGroup"]!)
                    return Http.Error("API_GroupNotEditable", "Members of the group " + group["Name"] + " cannot be removed.");
                return db.Exec("DELETE FROM UserGroups WHERE GroupId = @id AND UserId = @userId", new { id, userId }) == 0
                    ? Http.Error("API_UserNotInGroup", "User " + userId + " is not a member of group " + id + ".")
                    : Results.Json(new { id = userId, objectType = "User" });
            });

            // roles
            api.MapGet("/roles/{id:long}", (long id) => db.One("SELECT * FROM Roles WHERE RoleId = @id", new { id }) is { } r
                ? Results.Json(new { id = r["RoleId"], name = r["Name"], enabled = r["Enabled"], created = r["Created"] })
                : Http.Error("API_RoleNotFound", "Role " + id + " not found."));

            IResult RoleGroups(long id, HttpRequest request) => Http.Page(request, db.Query(
                "SELECT g.GroupId, g.Name, g.IsPersonal, g.Enabled, coalesce(u.DisplayName, g.Name) AS DisplayName FROM GroupRoles gr JOIN Groups g ON g.GroupId = gr.GroupId LEFT JOIN Users u ON u.PersonalGroupId = g.GroupId WHERE gr.RoleId = @id ORDER BY g.GroupId",
                new { id }).Select(g => new { groupId = g["GroupId"], name = g["Name"], displayName = g["DisplayName"], personal = g["IsPersonal"], enabled = g["Enabled"] }));

            api.MapGet("/roles/{id:long}/groups", (long id, HttpRequest request) => db.One("SELECT RoleId FROM Roles WHERE RoleId = @id", new { id }) == null
                ? Http.Error("API_RoleNotFound", "Role " + id + " not found.") : RoleGroups(id, request));

            api.MapPatch("/roles/{id:long}/groups", async (long id, HttpRequest request) =>
            {
                if (db.One("SELECT RoleId FROM Roles WHERE RoleId = @id", new { id }) == null)
                    return Http.Error("API_RoleNotFound", "Role " + id + " not found.");
                var data = (await Http.Body(request)).Get("data") as System.Text.Json.Nodes.JsonObject;
                var add = Http.Ints((data.Get("add") as System.Text.Json.Nodes.JsonObject).Get("groupIds"));
                var remove = Http.Ints((data.Get("remove") as System.Text.Json.Nodes.JsonObject).Get("groupIds"));
                foreach (var gid in add)
                    if (Group(gid) == null)
                        return GroupNotFound(gid);
                db.Tx(() => add.Sum(gid => db.Exec("INSERT OR IGNORE INTO GroupRoles(GroupId, RoleId, Created) VALUES(@gid, @id, @now)", new { gid, id, now = Db.Now() }))
                    + remove.Sum(gid => db.Exec("DELETE FROM GroupRoles WHERE GroupId = @gid AND RoleId = @id", new { gid, id })));
                return RoleGroups(id, request);
            });
        }

        private const string MembershipSql = "SELECT u.UserId, u.UserName, g.GroupId, g.Name AS GroupName FROM UserGroups ug JOIN Users u ON u.UserId = ug.UserId JOIN Groups g ON g.GroupId = ug.GroupId";

        private static object MembershipJson(Dictionary<string, object?> m) =>
            new { userId = m["UserId"], userName = m["UserName"], groupId = m["GroupId"], groupName = m["GroupName"] };

        public static object UserJson(Dictionary<string, object?> u) => new
        {
            id = u["UserId"],
            userName = u["UserName"],
            displayName = u["DisplayName"],
            emailAddress = u["EmailAddress"],
            enabled = u["Enabled"],
            isApplicationAccount = u["IsApplicationAccount"],
            personalGroupId = u["PersonalGroupId"],
            created = u["Created"],
            lastLogin = u["LastLogin"],
            passwordLastChanged = u["LastModified"],
            adGuid = u["AdGuid"],
            platformIntegrationType = "None"
        };

        private static object GroupJson(Dictionary<string, object?> g) => new
        {
            id = g["GroupId"],
            name = g["Name"],
            enabled = g["Enabled"],
            created = g["Created"],
            systemGroup = g["SystemGroup"],
            isEditable = !(bool)g["IsPersonal"]! && !(bool)g["SystemGroup"]!,
            hasGroupOwners = g["HasGroupOwners"],
            domainName = g["DomainName"],
            adGuid = g["AdGuid"]
        };
    }
}
