-- SCIM All Users: UserId, UserName, DisplayName, LastLogin, Created, EmailAddress, LastModified, Enabled, DomainName, AdGuid
-- (application accounts left out)
SELECT u.UserId, u.UserName, u.DisplayName, u.LastLogin, u.Created, u.EmailAddress, u.LastModified, u.Enabled, u.DomainName, u.AdGuid
FROM Users u
WHERE u.IsApplicationAccount = 0
ORDER BY u.UserId
