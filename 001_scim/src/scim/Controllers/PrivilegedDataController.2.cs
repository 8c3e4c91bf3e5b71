using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecretServer.Model;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.GroupResource;

namespace SCIM.Controllers
{
    [Route("v2/PrivilegedData")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(Extensions.SSTokenFilter))]
    [Extensions.Log]
    [ServiceFilter(typeof(Extensions.UniqueResourceFilter))]
    public class PrivilegedDataController : BaseController
    {
        [NonAction]
        private async Task<object> GetUnencryptedFields(string privilegedDataId, string slugName)
        {
            Dictionary<string, string> body = new();
            if (!Int32.TryParse(privilegedDataId, out int SecretID))
            {
                return await InvalidValue("PrivilegedDataID: " + privilegedDataId);
            }
            if (!string.IsNullOrEmpty(slugName))
            {
                slugName = slugName.Trim();
                string pattern = @"(--|/\*|\*/|[\'\""\/;\\])";

                // Invalid input are
                // Comment ( -- comment )
                // Multiple line comment (/* comment */)
                // Quotation mark ('  " )
                // Backslash    /    
                // Semicolon - ;

                // Check for a match
                if (System.Text.RegularExpressions.Regex.IsMatch(slugName, pattern))
                {
                    return await InvalidValue("SlugName: " + slugName);
                }
            }
            string sqlQuery = await System.IO.File.ReadAllTextAsync(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_Secret_Fields.sql"));
            sqlQuery = sqlQuery.Replace("@SecretID", Convert.ToString(SecretID));
            sqlQuery = sqlQuery.Replace("@FieldSlugName", slugName);
            body.Add("previewSql", sqlQuery); 
            var result = await _httpClientHelper.PostURI(new Uri($"{await SSBaseUrl()}{ScimConstants.SS_URL.SS_ReportUserAcivityUrl}"), body, await SSBaseUrl(), await PlatformBaseUrl());

            if (result.IsSuccessStatusCode)
            {
                var jsonResponse = await result.Content.ReadAsStringAsync();

                List<Models.PrivilegedData.PrivilegedDataExtension> privilegedDataList = new List<Models.PrivilegedData.PrivilegedDataExtension>();
                Models.PrivilegedData.PrivilegedDataExtension privilegedData = new Models.PrivilegedData.PrivilegedDataExtension();

                var sercretResponse = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(jsonResponse);
                if (sercretResponse.rows.Count > 0)
                {
                    var uniqueSecretId = sercretResponse.rows.Select(v => (dynamic)v).GroupBy(row => row[1]).Select(group => group).ToList();
                    foreach (var privilegeddataItem in uniqueSecretId)
                    {
                        var privilegedd = privilegeddataItem.FirstOrDefault();
                        privilegedData = new Models.PrivilegedData.PrivilegedDataExtension();
                        privilegedData.CustomPrivilegeddata.Items = new List<SecretServerStubResponse.Item>();
                        if (privilegedd != null)
                        {
                            privilegedData.CustomPrivilegeddata.folderId = Convert.ToString(privilegedd[0]);
                            privilegedData.Id = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(privilegedd[1]);
                            privilegedData.Name = Convert.ToString(privilegedd[2]);
                            privilegedData.DisplayName = Convert.ToString(privilegedd[2]);
                            privilegedData.Description = string.Empty;
                            privilegedData.Type = Convert.ToString(privilegedd[3]);
                            privilegedData.Meta.ResourceType = "PrivilegedData";
                            privilegedData.Meta.Created = privilegedd[4] != null ? DateTime.SpecifyKind(Convert.ToDateTime(privilegedd[4]), DateTimeKind.Utc) : null;
                            privilegedData.Meta.LastModified = privilegedd[5] != null ? DateTime.SpecifyKind(Convert.ToDateTime(privilegedd[5]), DateTimeKind.Utc) : null;
                            privilegedData.Meta.Location = new System.Uri(SCIMBaseUrl + "v2/PrivilegedData" + "/" + Convert.ToString(privilegedd[1]));
                            privilegedData.Meta.Version = "1";
                        }

                        foreach (var field in privilegeddataItem)
                        {
                            if (field[8] != null)
                            {
                                SecretServerStubResponse.Item privilegedDataField = new SecretServerStubResponse.Item()
                                {
                                    fileAttachmentId = Convert.ToString(field[6]),
                                    filename = field[7],
                                    fieldId = Convert.ToInt32(field[8]),
                                    fieldName = Convert.ToString(field[9]),
                                    fieldDescription = Convert.ToString(field[10]),
                                    slug = Convert.ToString(field[11]),
                                    itemValue = field[12],
                                    isFile = Convert.ToBoolean(field[13]),
                                    isNotes = Convert.ToBoolean(field[14]),
                                    isPassword = Convert.ToBoolean(field[15]),
                                    isList = Convert.ToBoolean(field[16]),
                                    listType = Convert.ToString(field[17])
                                };
                                privilegedData.CustomPrivilegeddata.Items.Add(privilegedDataField);
                            }
                        }
                        privilegedDataList.Add(privilegedData);
                    }
                }
                if (SecretID == 0)
                {
                    return privilegedDataList;
                }
                return privilegedData;
            }

            return await SSErrorResponse(result);
        }
    }
}
