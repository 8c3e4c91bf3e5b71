-- Secret fields (GetUnencryptedFields): FolderId, SecretId, Name, SecretTemplateName, Created, LastModified,
-- FileAttachmentId, Filename, FieldId, FieldName, FieldDescription, Slug, ItemValue (none for password fields),
-- IsFile, IsNotes, IsPassword, IsList, ListType; one row per field of each active secret.
-- The connector puts the secret id (0: every secret) and the field slug (empty: every field) in place of the markers.
SELECT s.FolderId, s.SecretId, s.Name, t.Name AS SecretTemplateName, s.Created, s.LastModified,
       i.FileAttachmentId, i.Filename, f.FieldId, f.Name AS FieldName, f.Description, f.Slug,
       CASE WHEN f.IsPassword THEN NULL ELSE i.ItemValue END AS ItemValue, f.IsFile, f.IsNotes, f.IsPassword, f.IsList, f.ListType
FROM Secrets s
LEFT JOIN SecretTemplates t ON t.SecretTemplateId = s.SecretTemplateId
LEFT JOIN TemplateFields f ON f.SecretTemplateId = s.SecretTemplateId AND ('@FieldSlugName' = '' OR f.Slug = '@FieldSlugName' COLLATE NOCASE)
LEFT JOIN SecretItems i ON i.SecretId = s.SecretId AND i.FieldId = f.FieldId
WHERE s.Active = 1 AND (@SecretID = 0 OR s.SecretId = @SecretID)
ORDER BY s.SecretId, f.SortOrder
