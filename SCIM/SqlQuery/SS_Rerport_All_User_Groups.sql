-- SCIM All User Groups: UserId, group Name, GroupId, UserName of every membership of the user @USER (0: of all users);
-- personal and system groups left out
SELECT ug.UserId, g.Name, g.GroupId, u.UserName
FROM UserGroups ug
JOIN Groups g ON g.GroupId = ug.GroupId
JOIN Users u ON u.UserId = ug.UserId
WHERE g.IsPersonal = 0 AND g.SystemGroup = 0 AND (@USER = 0 OR ug.UserId = @USER)
ORDER BY ug.UserId, g.GroupId
