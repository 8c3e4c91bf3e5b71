-- SCIM All Secrets Permission: SecretPermissionId, SecretId, SecretName, GroupId, GroupName, UserId, UserName,
-- SecretAccessRoleName, Display (user or group name), Created, LastModified (active secrets)
SELECT p.SecretPermissionId, p.SecretId, s.Name AS SecretName, p.GroupId, g.Name AS GroupName, p.UserId, u.UserName,
       p.SecretAccessRoleName, coalesce(u.UserName, g.Name) AS Display, p.Created, p.LastModified
FROM SecretPermissions p
JOIN Secrets s ON s.SecretId = p.SecretId AND s.Active = 1
LEFT JOIN Groups g ON g.GroupId = p.GroupId
LEFT JOIN Users u ON u.UserId = p.UserId
ORDER BY p.SecretPermissionId
