using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SCIM.Models.Errors;
using SCIM.Models.Groups;
using SCIM.Models.PrivilegedData;
using SCIM.Models.RESTApi;
using SCIM.Resources;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using SCIM.Extensions;

namespace SCIM.Controllers
{
    /// <summary>
    /// Every action needs the Application role and runs through SSTokenFilter and
    /// UniqueResourceFilter. The actions read and write the local PrivilegedData and
    /// PrivilegedDataExtension tables through dbAccess.
    /// </summary>
    [Route("v2/PrivilegedData")]
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "Application"), ServiceFilter(typeof(SCIM.Extensions.SSTokenFilter))]
    [Log]
    [ServiceFilter(typeof(SCIM.Extensions.UniqueResourceFilter))]
    public class PrivilegedDataController : BaseController
    {

        /// <summary>
        /// Retrieves the PrivilegedData object with the specified ID.
        /// </summary>
        /// <param name="id">The ID of the PrivilegedData object to retrieve.</param>
        /// <returns>An IActionResult representing the HTTP response.</returns>
        [HttpGet("{id}"), EndpointDescription("This endpoint retrieves the PrivilegedData object with the specified ID.")]
        public async Task<IActionResult> Get(int id)
        {
            // The lookup is by the row's own id. When no row matches, the reply is a 404 with a
            // localized message.
            var datas = base.dbAccess.PrivilegedData.FirstOrDefault(x => x.id == id);
            if (datas != null)
            {
                return Ok(await base.GetPrivData(datas));
            }

            _logger.LogError("No record for PrivilegedData with id {0}", id);
            var error = new Error
            {
                status = "404",
                title = "PrivilegedData find error",
                code = this.GetLocalizedString("|PrivilegedData|404_PrivilegedData_not_found_for_id", id)
            };
            return NotFound(error);
        }

        /// <summary>
        /// Retrieves an object from Dasboard with the specified external ID.
        /// </summary>
        /// <param name="externalId">The external ID of the Privileged object to retrieve.</param>
        /// <returns>An IActionResult representing the result of the operation.</returns>
        [HttpGet(), EndpointDescription("This endpoint retrieves an object from Secret Server Plugin with the specified external ID.")]
        [Route("[controller]GetByExternalId/{externalId}")]
        public async Task<IActionResult> GetByExternalId(string externalId)
        {
            // Several rows can share an externalId, and all of them are returned. An empty match
            // gives a 404 with no body.
            var datas = base.dbAccess.PrivilegedData.Where(x => x.externalId == externalId).ToList();
            if (datas.Any())
            {
                return Ok(datas);
            }
            _logger.LogError("No record for PrivilegedData with id {0}", externalId);
            return NotFound();
        }
        #region not for now, just PrivData
        /// <summary>
        /// Retrieves a list of PrivilegedData records, including their PrivilegedDataExtension records.
        /// </summary>
        /// <returns>An IActionResult representing the list of PrivilegedData records, including their PrivilegedDataExtension records.</returns>
        [HttpGet("[controller]/GetWithExtension"), EndpointDescription("This endpoint retrieves a list of PrivilegedData records, including their PrivilegedDataExtension records.")]
        public async Task<IActionResult> GetWithExtension()
        {
            // Only PrivilegedData rows that have at least one extension are returned. Rows without
            // extensions are skipped.
            var extensions = base.dbAccess.PrivilegedDataExtension.ToList();
            var privilegedDataIds = extensions.Select(x => x.privilegedDataId).Distinct();
            var listOfPrivilegedData = base.dbAccess.PrivilegedData.Where(x => privilegedDataIds.Contains(x.id)).ToList();
            List<PrivilegedData2> privDataToReturn = new List<PrivilegedData2>();

            // Each matching row is expanded through GetPrivData, and the results are added in one
            // range.
            list item = new list(GetPrivData);
            privDataToReturn.AddRange(await item.Invoke(listOfPrivilegedData));


            return Ok(privDataToReturn);
        }

        /// <summary>
        /// Retrieves a PrivilegedData object with its extensions based on the specified external ID.
        /// </summary>
        /// <param name="externalId">The external ID of the PrivilegedData object.</param>
        /// <returns>An IActionResult containing the PrivilegedData object with its extensions.</returns>
        [HttpGet(), EndpointDescription("This endpoint retrieves a PrivilegedData object with its extensions based on the specified external ID.")]
        [Route("[controller]GetWithExtensionByExternalId/{externalId}")]
        public async Task<IActionResult> GetWithExtensionByExternalId(string externalId)
        {
            // An unknown externalId gives an empty list with a 200, not a 404.
            var listOfPrivilegedData = dbAccess.PrivilegedData.Where(x => x.externalId == externalId).ToList();
            List<PrivilegedData2> privDataToReturn = new List<PrivilegedData2>();

            list item = new list(GetPrivData);
            privDataToReturn.AddRange(await item.Invoke(listOfPrivilegedData));

            return Ok(privDataToReturn);
        }

        /// <summary>
        /// Retrieves a PrivilegedData object with its extensions for a given external ID.
        /// </summary>
        /// <param name="externalId">The external ID of the PrivilegedData object.</param>
        /// <returns>An IActionResult representing the PrivilegedData object with its extensions.</returns>
        [HttpGet()]
        [Route("[controller]/GetWithExtensionsWithArray/{externalId}")]
        public async Task<IActionResult> GetWithExtensionsWithArray(string externalId)
        {
            var listOfPrivilegedData = dbAccess.PrivilegedData.Where(x => x.externalId == externalId).ToList();
            var privilegedData2s = new List<PrivilegedData2>();

            list item = new list(GetPrivData);
            privilegedData2s.AddRange(await item.Invoke(listOfPrivilegedData));

            // All matching rows are passed to Convert together, and its single result is returned
            // as a one-item list.
            var processed = Convert(privilegedData2s);
            return Ok(new List<PrivilegedData3>() { processed });
        }
        #endregion

        /// <summary>
        /// Retrieves a list of PrivilegedData objects based on the specified query.
        /// </summary>
        /// <param name="filter">The query to filter the list of PrivilegedData objects.</param>
        /// <returns>An HTTP response containing the list of PrivilegedData objects.</returns>
        [HttpGet(), EndpointDescription("This endpoint retrieves a list of PrivilegedData objects based on the specified query. Supported attributes are id, username and externalId")]
        public IActionResult Get(string filter)
        {
            // Each recognised key narrows the query further, so filters combine with AND. Unknown
            // keys are ignored, and a filter with no pairs returns every row.
            var datas = filter.BreakIntoKeyValuePairs();

            IQueryable<PrivilegedData> listOfPrivilegedData = dbAccess.PrivilegedData;

            foreach (var item in datas)
            {
                if (item.Key.Equals("id", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The id value must be an integer, or parsing fails when the query runs.
                    listOfPrivilegedData = listOfPrivilegedData.Where(x => x.id == int.Parse(item.Value));
                    continue;
                }
                if (item.Key.Equals("username", StringComparison.InvariantCultureIgnoreCase))
                {
                    listOfPrivilegedData = listOfPrivilegedData.Where(x => x.userName == item.Value);
                    continue;
                }
                if (item.Key.Equals("externalId", StringComparison.InvariantCultureIgnoreCase))
                {
                    listOfPrivilegedData = listOfPrivilegedData.Where(x => x.externalId == item.Value);
                    continue;
                }
            }
            return Ok(listOfPrivilegedData.ToList());
        }

        /// <summary>
        /// Handles HTTP POST requests to create a new PrivilegedData record and a corresponding PrivilegedDataExtension record.
        /// </summary>
        /// <param name="body">The PrivilegedData object to be created, with the PrivilegedDataExtension object to be created.</param>
        /// <returns>An IActionResult representing the HTTP response.</returns>
        [HttpPost, EndpointDescription("This endpoint creates a new PrivilegedData record and a corresponding PrivilegedDataExtension record.")]
        public IActionResult Post([FromBody] PrivilegedData2 body)
        {
            // Only the first extension in the body is stored, and any others are dropped.
            PrivilegedData privData = body?.privilegedData; PrivilegedDataExtension ssData = body?.privilegedDataExtension?.FirstOrDefault();

            if (privData != null && ssData != null)
            {
                // The ids are reset to 0 so the database assigns new keys, whatever the caller
                // sent.
                privData.id = 0;
                privData.LoadedOn = DateTime.UtcNow;
                ssData.id = 0;

                var newPrivData = base.dbAccess.PrivilegedData.Add(privData).Entity;
                // This is saved before the extension is added so that the generated id exists to
                // link the extension to it.
                base.dbAccess.SaveChanges();

                ssData.privilegedDataId = newPrivData.id;
                var newSSData = base.dbAccess.PrivilegedDataExtension.Add(ssData).Entity;
                // The two saves are separate calls. If this second one fails, the PrivilegedData
                // row from the first save stays without an extension.
                base.dbAccess.SaveChanges();

                _logger.LogWarning("Created new PrivilegedData for user {0} with id {1}", newPrivData.userName, newPrivData.id);
                _logger.LogWarning("Created new SSData for user {0} with id {1}", newPrivData.userName, newSSData.id);

                return Ok(new PrivilegedData2() { privilegedData = newPrivData, privilegedDataExtension = new List<PrivilegedDataExtension>() { newSSData } });
            }

            _logger.LogError("Error creating PrivilegedData and PrivilegedDataExtension");
            var error = new Error
            {
                status = "401",
                title = "PrivilegedData Error",
                code = $"Error while trying to create new privileged data for user {privData?.userName} and/or domain {privData?.domain}"
            };
            return NotFound(error);
        }

        /// <summary>
        /// Handles the PUT request to update the privileged data and SS data for a given PrivilegedDataExtension object.
        /// </summary>
        /// <param name="obtj">The PrivilegedDataExtension object containing the updated privileged data and SS data.</param>
        /// <returns>An IActionResult representing the HTTP response.</returns>
        [HttpPut]
        [Route("[controller]/UpdateWithPrivData")]
        public IActionResult Put([FromBody] PrivilegedDataExtension obtj)
        {
            // The row and its extension must both be present in the body.
            if (obtj != null)
            {
                if (obtj.privilegedData != null && obtj.privilegedDataExtension !=  null)
                {
                    // Update marks the whole entity as modified, so every column is written from
                    // the body. The keys in the body pick which rows are changed.
                    var newPrivData = base.dbAccess.PrivilegedData.Update(obtj.privilegedData).Entity;
                    base.dbAccess.SaveChanges();
                    var newSSData = base.dbAccess.PrivilegedDataExtension.Update(obtj.privilegedDataExtension).Entity;
                    base.dbAccess.SaveChanges();
                    _logger.LogWarning("Updated new PrivilegedData for user {0} with id {1}", newPrivData.userName, newPrivData.id);
                    _logger.LogWarning("Updated new SSData for user {0} with id {1}", newPrivData.userName, newSSData.id);
                    return Ok(new PrivilegedData2() { privilegedData = newPrivData, privilegedDataExtension = new List<PrivilegedDataExtension>() { newSSData } });
                }
            }

            _logger.LogError("Error updating PrivilegedData and PrivilegedDataExtension");
            var error = new Error
            {
                status = "404",
                title = "PrivilegedData Error",
                code = $"Error while trying to update privileged data object"
            };
            return NotFound(error);
        }

        /// <summary>
        /// Updates the PrivilegedData and PrivilegedDataExtension records with the specified IDs using the provided data.
        /// </summary>
        /// <param name="privDataId">The ID of the PrivilegedData record to update.</param>
        /// <param name="privDataExDataId">The ID of the PrivilegedDataExtension record to update.</param>
        /// <param name="body">The data to update the PrivilegedData record with, with the data to update the PrivilegedDataExtension record with.</param>
        /// <returns>An IActionResult representing the result of the update operation.</returns>
        [HttpPut("{privDataId}/{privDataExDataId}"), EndpointDescription("This endpoint updates the PrivilegedData and PrivilegedDataExtension records with the specified IDs using the provided data.")]
        public IActionResult Put(int privDataId, int privDataExDataId, [FromBody] PrivilegedData2 body)
        {
            // Only the first extension in the body is used.
            PrivilegedData privData = body?.privilegedData; PrivilegedDataExtension ssData = body?.privilegedDataExtension?.FirstOrDefault();
            var datas = base.dbAccess.PrivilegedData.Find(privDataId);
            // Both rows are looked up by their own ids, and nothing checks that this extension
            // belongs to that PrivilegedData.
            var exdatas = base.dbAccess.PrivilegedDataExtension.Find(privDataExDataId);
            if (datas == null)
            {
                _logger.LogError("No record for PrivilegedData with id {0}", privDataId);
                var error = new Error
                {
                    status = "400",
                    title = "PrivilegedData find error",
                    code = this.GetLocalizedString("|PrivilegedData|400_PrivilegedData_not_found_for_id", privDataId)
                };
                return NotFound(error);
            }
            if (exdatas == null)
            {
                _logger.LogError("No record for PrivilegedData with id {0}", privDataExDataId);
                var error = new Error
                {
                    status = "400",
                    title = "PrivilegedData find error",
                    code = this.GetLocalizedString("|PrivilegedData|404_PrivilegedDataExtension_not_found_for_id", privDataExDataId)
                };
                return NotFound(error);
            }
            else
            {
                _logger.LogWarning("Found record for user {0}. Updating with new values...", datas.userName);
                // The stored key is copied onto the body before SetValues, so the row keeps its
                // id. Every other property is replaced from the body, including ones the caller
                // left at their defaults.
                privData.id = datas.id;
                base.dbAccess.Entry(datas).CurrentValues.SetValues(privData);
                _logger.LogWarning("Found record for SSData {0}. Updating with new values...", exdatas.privilegedDataId);
                // The extension keeps its stored id in the same way.
                ssData.id = exdatas.id;
                base.dbAccess.Entry(exdatas).CurrentValues.SetValues(ssData);
                base.dbAccess.ChangeTracker.DetectChanges();
                base.dbAccess.SaveChanges();
            }
            return Ok();
        }

        /// <summary>
        /// Handles the HTTP PUT request to update the specified PrivilegedData with the new values.
        /// </summary>
        /// <param name="privData">The updated PrivilegedData object.</param>
        /// <param name="privDataId">The ID of the PrivilegedData to update.</param>
        /// <returns>An IActionResult representing the HTTP response.</returns>
        [HttpPut("{privDataId}"), EndpointDescription("This endpoint update the specified PrivilegedData with the new values.")]
        public IActionResult Put([FromBody] PrivilegedData privData, int privDataId)
        {
            var datas = base.dbAccess.PrivilegedData.Find(privDataId);
            if (datas == null)
            {
                _logger.LogError("No record for PrivilegedData with id {0}", privDataId);
                var error = new Error
                {
                    status = "400",
                    title = "PrivilegedData find error",
                    code = this.GetLocalizedString("|PrivilegedData|404_PrivilegedData_not_found_for_id", privDataId)
                };
                return NotFound(error);
            }
            else
            {
                _logger.LogWarning("Found PrivilegedData for user with id {0}. Updating with new values...", privDataId);
                // The key comes from the URL. All other columns are replaced from the body.
                privData.id = datas.id;
                base.dbAccess.Entry(datas).CurrentValues.SetValues(privData);
                base.dbAccess.SaveChanges();
            }
            return Ok();
        }

        /// <summary>
        /// Updates the PrivilegedDataExtension records in the database with the specified privilegedDataId using the provided ssData.
        /// </summary>
        /// <param name="privilegedDataId">The ID of the PrivilegedData to update.</param>
        /// <param name="ssData">The updated PrivilegedDataExtension records.</param>
        /// <returns>An IActionResult representing the result of the update operation.</returns>
        [HttpPut(), EndpointDescription("This endpoint update PrivilegedDataExtension records in the database with the specified privilegedDataId using the provided ssData.")]
        public IActionResult Put(int privilegedDataId, [FromBody] PrivilegedDataExtension ssData)
        {
            // The extension is matched by privilegedDataId, not by its own id. When several
            // extensions match, only the first one found is updated.
            var exdatas = base.dbAccess.PrivilegedDataExtension.FirstOrDefault(x => x.privilegedDataId == privilegedDataId);
            if (exdatas == null)
            {
                _logger.LogError("No record for PrivilegedData with id {0}", privilegedDataId);
                var error = new Error
                {
                    status = "400",
                    title = "PrivilegedData find error",
                    code = this.GetLocalizedString("|PrivilegedData|404_PrivilegedDataExtension_not_found_for_id", privilegedDataId)
                };
                return NotFound(error);
            }
            else
            {
                _logger.LogWarning("Found record for SSData {0}. Updating with new values...", exdatas.privilegedDataId);
                // The stored key is kept. The body's id and all its other columns overwrite the
                // stored row.
                ssData.id = exdatas.id;
                base.dbAccess.Entry(exdatas).CurrentValues.SetValues(ssData);
                base.dbAccess.SaveChanges();
            }
            return Ok();
        }

        /// <summary>
        /// Updates a PrivilegedData object with new values and updates its external ID in the database.
        /// </summary>
        /// <param name="privData">The PrivilegedData object to be updated.</param>
        /// <param name="privDataId">The ID of the PrivilegedData object to be updated.</param>
        /// <returns>An IActionResult representing the result of the update operation.</returns>
        [HttpPut]
        [Route("[controller]/UpdateExternalId/{privDataId}")]
        public IActionResult PutExtenalId([FromBody] PrivilegedData privData, int privDataId)
        {
            var datas = base.dbAccess.PrivilegedData.Find(privDataId);
            _logger.LogInformation("Found PrivilegedData for user with id {0}. Updating external ID...", privDataId);
            // Only externalId is taken from the body, and its other fields are ignored.
            datas.externalId = privData.externalId;
            base.dbAccess.SaveChanges();
            return Ok();
        }

        /// <summary>
        /// Updates the external IDs of PrivilegedData records in the database.
        /// </summary>
        /// <param name="urids">A list of external IDs to be updated.</param>
        /// <returns>An IActionResult indicating the result of the update operation.</returns>
            [HttpPut]
        [Route("[controller]/UpdateExternalId")]
        public async Task<IActionResult> PutExternalId([FromBody] List<string> urids)
        {
            // An empty list changes nothing and still returns 200.
            if (urids.Any())
            {
                List<PrivilegedData> matchedData = new List<PrivilegedData>();
                foreach (var item in dbAccess.PrivilegedData)
                {
                    var matchingId = urids.Where(x => x == item.externalId).FirstOrDefault();
                    if (matchingId != null)
                    {
                        item.externalId = matchingId;
                        matchedData.Add(item);
                    }
                }
                dbAccess.PrivilegedData.UpdateRange(matchedData);
                dbAccess.SaveChanges();
            }
            return Ok();
        }

        /// <summary>
        /// HTTP PUT request handler for marking a resource as deleted.
        /// </summary>
        /// <param name="privilegedDataId">The ID of the privileged data to be marked as deleted.</param>
        /// <param name="ssData">The data of the privileged data extension to be marked as deleted.</param>
        /// <returns>An IActionResult representing the result of the operation.</returns>
        [HttpPut()]
        [Route("[controller]/UpdateExternalIdBeingDeleted/{privilegedDataId}")]
        public async Task<IActionResult> PutExternalIdBeingDeleted(int privilegedDataId, [FromBody] PrivilegedDataExtension ssData)
        {
            // The extension is matched by privilegedDataId, and only the first match is changed.
            var exdatas = base.dbAccess.PrivilegedDataExtension.FirstOrDefault(x => x.privilegedDataId == privilegedDataId);
            if (exdatas == null)
            {
                _logger.LogError("No record for PrivilegedData with id {0}", privilegedDataId);
                var error = new Error
                {
                    status = "400",
                    title = "PrivilegedData find error",
                    code = this.GetLocalizedString("|PrivilegedData|404_PrivilegedDataExtension_not_found_for_id", privilegedDataId)
                };
                return NotFound(error);
            }
            // This is a soft delete: the row stays with isDeleted set, and the body is not read.
            exdatas.isDeleted = true;
            _logger.LogWarning("Found record for SSData privilegedDataId {0} with id {1}. Marked for deletion ", exdatas.privilegedDataId, exdatas.id);
            base.dbAccess.PrivilegedDataExtension.Update(exdatas);
            base.dbAccess.SaveChanges();
            return Ok();
        }

        /// <summary>
        /// Updates a PrivilegedData record with a new external ID and logs the update operation.
        /// </summary>
        /// <param name="privData">The PrivilegedData object containing the updated external ID.</param>
        /// <param name="privDataId">The ID of the PrivilegedData record to be updated.</param>
        /// <returns>An IActionResult representing the result of the update operation.</returns>
        [HttpPut]
        [Route("[controller]/UpdatePrivDataExternalIdBeingDeleted/{privDataId}")]
        public async Task<IActionResult> PutExternalIdBeingDeleted([FromBody] PrivilegedData privData, int privDataId)
        {
            var datas = base.dbAccess.PrivilegedData.Find(privDataId);
            // Only externalId is taken from the body.
            datas.externalId = privData.externalId;
            _logger.LogInformation("Found PrivilegedData for user with id {0}. Updating external ID...", privDataId);
            base.dbAccess.SaveChanges();
            return Ok();
        }

        /// <summary>
        /// Handles the HTTP DELETE request to delete a PrivilegedData entry with the specified ID.
        /// </summary>
        /// <param name="id">The ID of the PrivilegedData entry to be deleted.</param>
        /// <returns>
        /// An IActionResult representing the result of the delete operation.
        /// If the PrivilegedData entry is found and deleted successfully, it returns an Ok result.
        /// If the PrivilegedData entry is not found, it returns a NotFound result with an error object.
        /// </returns>
        [HttpDelete("{id}"), EndpointDescription("This endpoint deletes a PrivilegedData entry with the specified ID.")]
        public async Task<IActionResult>  Delete(int id)
        {
            var datas = base.dbAccess.PrivilegedData.Find(id);
            if (datas  != null)
            {
                _logger.LogWarning("Deleting privileged data for user {0}. Removing data...", datas.userName);
                // The extensions and their PrivilegedData are removed in a single SaveChanges
                // call.
                var extensions = dbAccess.PrivilegedDataExtension.Where(x => x.privilegedDataId == id);
                base.dbAccess.PrivilegedDataExtension.RemoveRange(extensions);
                base.dbAccess.PrivilegedData.Remove(datas);
                base.dbAccess.SaveChanges();
                return Ok();
            }
            else
            {
                _logger.LogError("No record for PrivilegedData with id {0}", id);
                var error = new Error
                {
                    status = "400",
                    title = "PrivilegedData find error",
                    code = this.GetLocalizedString("|PrivilegedData|404_PrivilegedData_not_found_for_id", id)
                };
                return NotFound(error);
            }
        }



    }
}
