-- SCIM All Folders Permission: FolderPermissionId, FolderId, FolderName, GroupId, GroupName, UserId, UserName,
-- FolderAccessRoleName, Display (user or group name), Created, LastModified
SELECT p.FolderPermissionId, p.FolderId, f.FolderName, p.GroupId, g.Name AS GroupName, p.UserId, u.UserName,
       p.FolderAccessRoleName, coalesce(u.UserName, g.Name) AS Display, p.Created, p.LastModified
FROM FolderPermissions p
JOIN Folders f ON f.FolderId = p.FolderId
LEFT JOIN Groups g ON g.GroupId = p.GroupId
LEFT JOIN Users u ON u.UserId = p.UserId
ORDER BY p.FolderPermissionId
