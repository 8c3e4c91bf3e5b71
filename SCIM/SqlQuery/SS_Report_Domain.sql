-- The directory of user {0} (formatted in by the connector): DomainName, AdGuid; no row for a local user
SELECT u.DomainName, u.AdGuid
FROM Users u
WHERE u.UserId = {0} AND u.DomainName IS NOT NULL
