-- SCIM All Groups: GroupId, Name, Created, Enabled, AdGuid, DomainName (personal groups left out)
SELECT g.GroupId, g.Name, g.Created, g.Enabled, g.AdGuid, g.DomainName
FROM Groups g
WHERE g.IsPersonal = 0
ORDER BY g.GroupId
