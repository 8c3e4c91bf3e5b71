-- SCIM All User Roles: UserId, role Name, RoleId of every role given to a user (through its personal group)
SELECT u.UserId, r.Name, r.RoleId
FROM Users u
JOIN GroupRoles gr ON gr.GroupId = u.PersonalGroupId
JOIN Roles r ON r.RoleId = gr.RoleId
ORDER BY u.UserId, r.RoleId
