/*
 * Serves SCIM schema definitions anonymously from a JSON file under the content root. With no id
 * it returns every schema wrapped in a list response; with an id it returns the first schema whose
 * id matches, or a not-found result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Helpers;
using System;
using SCIM.Querying;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SCIM.Controllers
{
    [Route("v2/schemas")]
    [AllowAnonymous]
    [Extensions.Log]
    public class SchemasController : BaseController
    {
        public SchemasController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {

        }

        [Route("")]
        [Route("{schemaId?}")]
        [HttpGet]
        public async Task<IActionResult> Get(string schemaId = null)
        {
            // The file is read and parsed on each request, so edits to it take effect on the next
            // call without a restart.
            string configPath = Path.Combine(ScimConstants.ContentRootPath, "Responses/schemas.json");
            string schemaFile = System.IO.File.ReadAllText(configPath);
            List<JObject> schemas = JsonConvert.DeserializeObject<List<JObject>>(schemaFile);

            if (!string.IsNullOrEmpty(schemaId))
            {
                // Matching is a case-insensitive substring test, so a partial id such as "user"
                // returns whichever matching schema comes first in the file.
                var schema = schemas.FirstOrDefault(x => ((string)x["id"]).ToLower().Contains(schemaId.ToLower()));

                if (schema != null)
                {
                    return await Task.FromResult(new OkObjectResult(schema));
                }

                return await ResourceNotFound(schemaId, "");
            }

            return await Task.FromResult(new OkObjectResult(new ScimListResponse()
            {
                TotalResults = schemas.Count(),
                StartIndex = 1,
                ItemsPerPage = 10,
                Resources = JToken.FromObject(schemas)
            }));
        }
    }
}
