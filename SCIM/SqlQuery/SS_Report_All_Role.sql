-- SCIM All Roles: RoleId, Name, Enabled, Created, LastModified
SELECT r.RoleId, r.Name, r.Enabled, r.Created, r.LastModified
FROM Roles r
ORDER BY r.RoleId
