/*
 * Builds ScimQueryOptions from either a JSON POST body or the query string, then normalizes both
 * the same way: it splits comma lists, lower-cases sortOrder and clamps startIndex and count. A
 * body that is not valid JSON fails binding with a model error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;

namespace SCIM.Querying
{
    /// <summary>
    /// Binds <see cref="ScimQueryOptions"/> wherever an action takes it ([FromQuery], [FromBody] or no attribute):
    /// a POST with a JSON body is read as a SearchRequest, anything else from the query string, where
    /// attributes and excludedAttributes are comma-separated lists.
    /// </summary>
    public class ScimQueryOptionsBinder : IModelBinder
    {
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            HttpRequest request = bindingContext.HttpContext.Request;
            var options = new ScimQueryOptions();

            // ContentLength is null for a chunked body, so only an explicit zero length skips the
            // body; the content type only has to contain json, as in application/scim+json.
            if (HttpMethods.IsPost(request.Method) && request.ContentLength != 0 && (request.ContentType ?? "").Contains("json"))
            {
                if (request.Body.CanSeek)
                    request.Body.Position = 0;
                string body;
                // leaveOpen is true, so disposing the reader does not close the request stream.
                using (var reader = new StreamReader(request.Body, Encoding.UTF8, false, 1024, true))
                {
                    body = await reader.ReadToEndAsync();
                }
                // Rewound again so anything that reads the body after binding starts at its
                // beginning.
                if (request.Body.CanSeek)
                    request.Body.Position = 0;
                try
                {
                    // A body of JSON null deserializes to null, and the defaults (startIndex 1,
                    // count 10) are kept.
                    options = JsonConvert.DeserializeObject<ScimQueryOptions>(body) ?? options;
                }
                catch (JsonException ex)
                {
                    bindingContext.ModelState.AddModelError(bindingContext.ModelName, ex.Message);
                    bindingContext.Result = ModelBindingResult.Failed();
                    return;
                }
            }
            else
            {
                IQueryCollection query = request.Query;
                // A missing parameter gives null here.
                options.Filter = query["filter"].FirstOrDefault();
                options.Attributes = query["attributes"].ToList();
                options.ExcludedAttributes = query["excludedAttributes"].ToList();
                options.SortBy = query["sortBy"].FirstOrDefault();
                options.SortOrder = query["sortOrder"].FirstOrDefault();
                // A missing or non-numeric startIndex or count keeps its default.
                if (int.TryParse(query["startIndex"].FirstOrDefault(), out int startIndex))
                    options.StartIndex = startIndex;
                if (int.TryParse(query["count"].FirstOrDefault(), out int count))
                    options.Count = count;
            }

            // RFC 7644 3.4.2.4: startIndex below 1 is 1, a negative count is 0
            options.Attributes = SplitList(options.Attributes);
            // This runs for the body too, so an attributes entry of "a,b" also becomes a and b.
            options.ExcludedAttributes = SplitList(options.ExcludedAttributes);
            // Lower-cased so "Descending" and "descending" read the same.
            options.SortOrder = options.SortOrder?.ToLowerInvariant();
            options.StartIndex = Math.Max(options.StartIndex, 1);
            options.Count = Math.Max(options.Count, 0);

            bindingContext.Result = ModelBindingResult.Success(options);
        }

        /// <summary>
        /// Example: the entries "userName, emails" and "name," give userName, emails, name; null
        /// lists and null entries give nothing, and empty pieces are dropped.
        /// </summary>
        private static List<string> SplitList(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>())
                .Where(value => value != null)
                .SelectMany(value => value.Split(','))
                .Select(value => value.Trim())
                .Where(value => value.Length > 0)
                .ToList();
        }
    }
}
