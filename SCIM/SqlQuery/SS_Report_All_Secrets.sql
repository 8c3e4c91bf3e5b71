-- SCIM All Secrets: FolderId, SecretId, Name, SecretTemplateName, Created, LastModified (active secrets)
SELECT s.FolderId, s.SecretId, s.Name, t.Name AS SecretTemplateName, s.Created, s.LastModified
FROM Secrets s
LEFT JOIN SecretTemplates t ON t.SecretTemplateId = s.SecretTemplateId
WHERE s.Active = 1
ORDER BY s.SecretId
