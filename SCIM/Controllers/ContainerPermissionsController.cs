/*
 * Serves SCIM ContainerPermission resources by mapping them onto folder permissions held by the
 * server at SSBaseUrl. Reads run a report on that server, load its rows into an in-memory DataSet,
 * copy them into newly created SQLite tables, and then turn the SCIM filter, sort and paging into
 * SQL over one joined temp table. Writes (POST, PUT, PATCH) check the body with Mandatory, split
 * the rights text into a folder role and a secret role, and call the folder-permission endpoint;
 * POST, PUT and PATCH build the SCIM reply from the result, and DELETE forwards the id. Within one
 * Query call the sqlite_conn field is opened by CreateSQLiteTable, filled by
 * InsertDataIntoSqliteTable and read by FilterDataFromSQLite, in that order, and closed in Query's
 * finally block.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.ContainerPermissions;
using SecretServer.Model;
using SCIM.Querying;
using SCIMConnector.Models.Patch;
using System.Data.SQLite;
using System.Data;
using System.Net.Http;

namespace SCIM.Controllers
{
    /// <summary>
    /// Only callers in the Application role get in, and the SSTokenFilter and UniqueResourceFilter
    /// services are resolved through dependency injection and run around every action here.
    /// </summary>
    [Route("v2/ContainerPermissions")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    public class ContainerPermissionsController : BaseController
    {
        /// <summary>
        /// The same helper instance is also handed to the base class; this copy lets the actions
        /// call PostURI, PutURI, PutJSONURI, GetURI and DeleteURI directly.
        /// </summary>
        private readonly HTTPClientHelper _httpClientHelper;
        public ContainerPermissionsController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
        }

        /// <summary>
        /// Reuses the list pipeline with an id filter and answers not found unless exactly one
        /// resource comes back; any error result from Query, for example one caused by an id that
        /// breaks the filter, also ends as not found rather than being passed on.
        /// </summary>
        [Route("{permissionId}"), HttpGet()]
        public async Task<IActionResult> Get(string permissionId)
        {
            ScimQueryOptions options = new ScimQueryOptions();
            // The id is appended as given, so a permissionId of 42 yields the filter text "id eq
            // 42", which Query later turns into a SQL where-clause.
            options.Filter = "id eq " + permissionId;
            var data = await Query(options);
            if (data is OkObjectResult)
            {
                // Resources holds the JToken list built by IncludeAndExcludeFields, so Count()
                // here counts the permissions that matched the filter.
                ScimListResponse Records = (ScimListResponse)(data as OkObjectResult).Value;
                if(Records.Resources.Count()==1)
                {
                    var resource  = Records.Resources.FirstOrDefault();
                    // Round-tripping the token through ContainerPermission and JToken.FromObject
                    // gives the single-item reply the model's shape before RemoveEmptyChildren
                    // strips empty members.
                    var cp = Newtonsoft.Json.JsonConvert.DeserializeObject<ContainerPermission>(Convert.ToString(resource));
                    return Ok(JsonHelper.RemoveEmptyChildren(JToken.FromObject(cp)));
                }
            }
            // The not-found message carries the id in its full URN form, matching how Id is
            // written in responses.
            return await ResourceNotFound("urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission:" + permissionId);
        }

        /// <summary>
        /// List endpoint; filter, sort, paging and attribute selection are bound from the query
        /// string into ScimQueryOptions.
        /// </summary>
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
        {
            return await Query(options);
        }

        /// <summary>
        /// Runs the read pipeline: build SQLite tables, fetch and load report rows, translate and
        /// run the query, then shape the page. InvalidOperationException maps to
        /// SQLiteErrorResponse, failures while filtering or shaping map to FilterNotInProperFormat,
        /// and anything else maps to SSUnKnownReportError; each prefers the inner exception's
        /// message when there is one.
        /// </summary>
        [NonAction]
        private async Task<IActionResult> Query(ScimQueryOptions options)
        {
            if (options == null)
            {
                // With no options at all the defaults are page 1, ten items and no filter.
                options = new ScimQueryOptions{StartIndex = 1, Count = 10, Filter = string.Empty};
            }
            //Condition to check for supported filters
            else 
            {
                // A bare "container" attribute is rewritten to the container id column, so
                // "container eq 7" becomes "container.value eq 7". Any filter that already names a
                // "container." sub-attribute is left alone. The rewrite lowercases the whole
                // filter, values included, and replaces every occurrence.
                if(options.Filter!= null && options.Filter.ToLower().Contains("container") && !options.Filter.ToLower().Contains("container."))
                {
                    options.Filter = options.Filter.ToLower().Replace("container", "container.value");
                }
            }
            // Keeps the client-facing filter text for the error message, because options.Filter is
            // overwritten below with its SQL translation.
            string Filter = options.Filter;
            try
            {
                // The tables are made with plain CREATE TABLE, so this relies on
                // GetConnectionString giving an empty database each time; an existing table would
                // make the command throw and reach the general catch.
                CreateSQLiteTable();
                // AddJSONToDataTable returns either the filled DataSet or an IActionResult
                // describing a report failure, and the type test below tells them apart.
                var result = await AddJSONToDataTable();
                if(result is DataSet)
                {
                    DataSet dataSet = result as DataSet;
                    InsertDataIntoSqliteTable(dataSet);
                }
                else
                {
                    // A report error is returned as it is; the finally block still closes the
                    // connection opened above.
                    return result as IActionResult;
                }
                DataSet ds;
                try
                {
                    var scimFilter = new ScimFilter();
                    // The filter is lowercased and translated into a SQL condition by ScimFilter,
                    // and the sort attribute is passed through ChangeDateColumn before either
                    // reaches FilterDataFromSQLite.
                    options.Filter =scimFilter.FormatStringSQLite(options.Filter?.ToLower()).ToString();
                    options.SortBy = scimFilter.ChangeDateColumn(options.SortBy?.ToLower());
                    ds = FilterDataFromSQLite(options);
                    // The joined rows are folded into one ContainerPermission per Id, serialized,
                    // and then trimmed to the requested attributes.
                    var resources = IncludeAndExcludeFields(JsonConvert.SerializeObject(ConvertDataSetTOListObject(ds.Tables["Records"])),options);
                    // TotalResults counts distinct Ids over the whole filtered set, not just this
                    // page. StartIndex falls back to 1 when zero or negative. ItemsPerPage echoes
                    // the requested Count rather than the number of resources returned.
                    var response = new ScimListResponse
                    {
                       TotalResults = Convert.ToInt32(ds.Tables["TotalRecords"].Select().FirstOrDefault()["Total"]),
                       StartIndex = (options.StartIndex > 0) ? options.StartIndex : 1,
                       ItemsPerPage = options.Count,
                       Resources = resources
                    };
                    return new OkObjectResult(response);
                }
                catch(Exception ex)
                {
                    // Any failure while translating, querying or shaping is reported as a
                    // malformed filter, quoting the filter text saved before translation.
                    return await FilterNotInProperFormat(Filter,ex.InnerException == null ? ex.Message: ex.InnerException.Message);
                }
                
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException raised outside the inner try, such as from the SQLite
                // setup or load steps, is reported as a SQLite error.
                return await SQLiteErrorResponse(ex.InnerException == null ? ex.Message: ex.InnerException.Message);
            }
            catch(Exception ex)
            {
                return await SSUnKnownReportError(ex.InnerException == null ? ex.Message: ex.InnerException.Message);
            }
            finally
            {
                // Runs on every path, including the early return of a report error, so the
                // connection opened by CreateSQLiteTable never stays open past one request.
                if (sqlite_conn != null && sqlite_conn.State == System.Data.ConnectionState.Open)
                {
                    sqlite_conn.Close();
                }
            }
        }

        /// <summary>
        /// Builds the in-memory schema that mirrors the SQLite tables: ContainerPermission keyed by
        /// Id, with Container, PermissionUser, PermissionGroup and Meta each linked to it through
        /// ContainerPermissionId. Each DataRelation made with this constructor also creates
        /// constraints, so every child row must name an Id already present in ContainerPermission.
        /// </summary>
        [NonAction]
        public DataSet CreateDataSet()
        {
            DataTable container = new DataTable();
            DataSet dataSet = new DataSet();
            DataTable containerPermission = new DataTable();
            DataTable permissionUser = new DataTable();
            DataTable meta = new DataTable();
            DataTable permissionGroup = new DataTable();
            containerPermission.TableName = "ContainerPermission";
            container.TableName = "Container";
            permissionUser.TableName = "PermissionUser";
            meta.TableName = "Meta";
            permissionGroup.TableName = "PermissionGroup";
            DataColumn Id = containerPermission.Columns.Add("Id", typeof(string));
            // Because Id is the primary key, adding a second report row with the same permission
            // id throws a ConstraintException, which ends the request in Query's general catch.
            containerPermission.PrimaryKey = new DataColumn[] { Id };
            containerPermission.Columns.Add("schemas", typeof(string));
            dataSet.Tables.Add(containerPermission);

            container.Columns.Add("ContainerPermissionId", typeof(string));
            container.Columns.Add("Value", typeof(string));
            container.Columns.Add("ref", typeof(string));
            container.Columns.Add("Display", typeof(string));
            container.Columns.Add("Name", typeof(string));
            dataSet.Tables.Add(container);
            // The relation ties Container.ContainerPermissionId to ContainerPermission.Id;
            // AddJSONToDataTable adds the parent row first so this constraint holds.
            DataRelation ContainerRelation = new DataRelation("_relContainer", dataSet.Tables["ContainerPermission"].Columns["Id"], dataSet.Tables["Container"].Columns["ContainerPermissionId"]);
            dataSet.Relations.Add(ContainerRelation);
            

            permissionUser.Columns.Add("ContainerPermissionId", typeof(string));
            permissionUser.Columns.Add("Value", typeof(string));
            permissionUser.Columns.Add("ref", typeof(string));
            permissionUser.Columns.Add("Display", typeof(string));
            permissionUser.Columns.Add("rights", typeof(string));
            
            dataSet.Tables.Add(permissionUser);
            DataRelation PermissionsUserRelation = new DataRelation("_relUser", dataSet.Tables["ContainerPermission"].Columns["Id"], dataSet.Tables["PermissionUser"].Columns["ContainerPermissionId"]);
            dataSet.Relations.Add(PermissionsUserRelation);



            permissionGroup.Columns.Add("ContainerPermissionId", typeof(string));
            permissionGroup.Columns.Add("Value", typeof(string));
            permissionGroup.Columns.Add("ref", typeof(string));
            permissionGroup.Columns.Add("Display", typeof(string));
            permissionGroup.Columns.Add("rights", typeof(string));
           
            dataSet.Tables.Add(permissionGroup);
            DataRelation PermissionsGroupRelation = new DataRelation("_relGroup", dataSet.Tables["ContainerPermission"].Columns["Id"], dataSet.Tables["PermissionGroup"].Columns["ContainerPermissionId"]);
            dataSet.Relations.Add(PermissionsGroupRelation);
            
            
            meta.Columns.Add("ContainerPermissionId", typeof(string));
            meta.Columns.Add("ResourceType", typeof(string));
            // Created and LastModified are typed as DateTime here even though the SQLite Meta
            // table stores them as TEXT.
            meta.Columns.Add("Created", typeof(DateTime));
            meta.Columns.Add("LastModified", typeof(DateTime));
            meta.Columns.Add("location", typeof(string));
            meta.Columns.Add("Version", typeof(string));
            // These two columns hold the timestamps converted by
            // DateTimeUtils.ConvertDateTimetoUTCSecond, alongside the DateTime values.
            meta.Columns.Add("epochcreated", typeof(Int64));
            meta.Columns.Add("epochlastModified", typeof(Int64));
            dataSet.Tables.Add(meta);
            DataRelation MetaRelation = new DataRelation("_relMeta", dataSet.Tables["ContainerPermission"].Columns["Id"], dataSet.Tables["Meta"].Columns["ContainerPermissionId"]);
            dataSet.Relations.Add(MetaRelation);
            return dataSet;
        }

        /// <summary>
        /// Creates the five SQLite tables that InsertDataIntoSqliteTable fills. COLLATE NOCASE
        /// makes the text comparisons and sorts in the translated filters ignore ASCII case. Column
        /// names match the DataSet columns apart from case, which SQLite ignores for identifiers.
        /// </summary>
        [NonAction]
        private void CreateSQLiteTable()
        {
            string sql = @" create table ContainerPermission (Id TEXT primary key, schemas TEXT COLLATE NOCASE); create table Container (ContainerPermissionId TEXT, value TEXT COLLATE NOCASE,ref TEXT COLLATE NOCASE, display TEXT COLLATE NOCASE, name Text COLLATE NOCASE, FOREIGN KEY(ContainerPermissionId) REFERENCES ContainerPermission(Id)); create table PermissionUser (ContainerPermissionId TEXT, value TEXT COLLATE NOCASE,ref TEXT COLLATE NOCASE,  display TEXT COLLATE NOCASE,rights TEXT COLLATE NOCASE,FOREIGN KEY(ContainerPermissionId) REFERENCES ContainerPermission(Id)); create table PermissionGroup (ContainerPermissionId TEXT, value TEXT COLLATE NOCASE,ref TEXT COLLATE NOCASE, display TEXT COLLATE NOCASE,rights TEXT COLLATE NOCASE,FOREIGN KEY(ContainerPermissionId) REFERENCES ContainerPermission(Id)); create table Meta(ContainerPermissionId TEXT, resourceType TEXT COLLATE NOCASE, created  TEXT COLLATE NOCASE, lastModified TEXT COLLATE NOCASE, location  TEXT COLLATE NOCASE, version  TEXT COLLATE NOCASE, epochcreated INTEGER ,epochlastModified INTEGER,FOREIGN KEY(ContainerPermissionId) REFERENCES ContainerPermission(Id));";
            // The connection stays open after this method so the insert and query steps can reuse
            // the same database; Query's finally block closes it.
            sqlite_conn = new SQLiteConnection(GetConnectionString());
            sqlite_conn.Open();
            var command = sqlite_conn.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Ensures the folder-permission report exists through CreateReport, using the SQL text in
        /// SqlQuery/SS_Report_All_Folders_Permission.sql under ContentRootPath. It then posts the
        /// report id to SS_ReportUserActivityUrl to run the report and maps each returned row into
        /// the five tables. It returns either the DataSet or an IActionResult.
        /// </summary>
        [NonAction]
        public async Task<object> AddJSONToDataTable()
        {
            HttpResponseMessage response = null;
            // CreateReport returns either a report id or an error result. A missing SQL file makes
            // ReadAllText throw, which reaches Query's general catch.
            var reportId = await CreateReport(ScimConstants.SS_URL.SS_Report_All_Folders_Permission, ScimConstants.SS_URL.SS_FolderCategoryID, System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_All_Folders_Permission.sql")), ScimConstants.SS_URL.SQL_File_Name_All_Folders_Permission);
            if (reportId is IActionResult) {  return reportId as IActionResult; }
            Dictionary<string, string> body = new Dictionary<string, string>();
            body.Add("id", Convert.ToString(reportId));
            // The body is the single pair {"id": reportId}; both base URLs are awaited again for
            // the helper's own use.
            response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());
            DataSet _dataSet = CreateDataSet();
            if (response.IsSuccessStatusCode)
            {
                //To read the JSON into Data Table
                var resource = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await response.Content.ReadAsStringAsync());
                // An empty rows list leaves every table empty, so the query later reports zero
                // results rather than an error.
                if (resource.rows.Count() > 0)
                {                    
                    // As used here, column 0 is the permission id, 1 the container id, 2 the
                    // container's display text (used for both Display and Name), 3 the group id, 5
                    // the user id, 7 the rights, 8 the user or group display text, and 9 and 10
                    // the created and modified times; columns 4 and 6 are not read.
                    foreach (List<Object> result in resource.rows)
                    {
                        DataRow NewContainerPermissionRow = _dataSet.Tables["ContainerPermission"].NewRow();
                        NewContainerPermissionRow["Id"] = result[0];
                        NewContainerPermissionRow["schemas"] = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission";
                        _dataSet.Tables["ContainerPermission"].Rows.Add(NewContainerPermissionRow);
                        DataRow newcontainerrow = _dataSet.Tables["Container"].NewRow();
                        newcontainerrow["ContainerPermissionId"] = result[0];
                        newcontainerrow["Value"] = result[1];
                        newcontainerrow["ref"] = SCIMBaseUrl + "v2/containers/" + result[1]?.ToString();
                        newcontainerrow["Display"] = result[2];
                        newcontainerrow["Name"] =  result[2];
                        _dataSet.Tables["Container"].Rows.Add(newcontainerrow);
                        // A non-null column 5 makes the row a user permission; otherwise it is
                        // stored as a group permission from column 3 even if that is null too. So
                        // each report row yields exactly one user row or one group row.
                        if(result[5]!=null)
                        {
                            DataRow PermissionUserRow = _dataSet.Tables["PermissionUser"].NewRow();
                            PermissionUserRow["ContainerPermissionId"] = result[0];
                            PermissionUserRow["Value"] = result[5];
                            PermissionUserRow["ref"] = SCIMBaseUrl + "v2/users/" + result[5]?.ToString();
                            PermissionUserRow["Display"] = result[8];
                            PermissionUserRow["rights"] = result[7];
                            _dataSet.Tables["PermissionUser"].Rows.Add(PermissionUserRow);
                        }
                        else
                        {
                            DataRow NewPermissionGroupRow = _dataSet.Tables["PermissionGroup"].NewRow();
                            NewPermissionGroupRow["ContainerPermissionId"] = result[0];
                            NewPermissionGroupRow["Value"] = result[3];
                            NewPermissionGroupRow["ref"] = SCIMBaseUrl + "v2/groups/" + result[3]?.ToString();
                            NewPermissionGroupRow["Display"] = result[8];
                            NewPermissionGroupRow["rights"] = result[7];
                            _dataSet.Tables["PermissionGroup"].Rows.Add(NewPermissionGroupRow);
                        }
                        
                        // Every permission gets exactly one Meta row, so the left join to Meta in
                        // FilterDataFromSQLite never multiplies rows.
                        DataRow NewMetaRow = _dataSet.Tables["Meta"].NewRow();
                        NewMetaRow["ContainerPermissionId"] = result[0];
                        NewMetaRow["ResourceType"] = "ContainerPermission";
                        // The column was declared as "location"; DataTable column lookup ignores
                        // case when the name is unambiguous, so "Location" finds it.
                        NewMetaRow["Location"] = SCIMBaseUrl + "v2/ContainerPermissions/" + result[0]?.ToString();
                        // Convert.ToDateTime turns a null cell into DateTime.MinValue and throws
                        // FormatException on unparsable text, which ends the request in Query's
                        // general catch.
                        NewMetaRow["created"] = Convert.ToDateTime(result[9]);
                        NewMetaRow["lastModified"] = Convert.ToDateTime(result [10]);
                        NewMetaRow["epochcreated"] = DateTimeUtils.ConvertDateTimetoUTCSecond(Convert.ToDateTime(result[9]));
                        NewMetaRow["epochlastModified"] = DateTimeUtils.ConvertDateTimetoUTCSecond(Convert.ToDateTime(result[10]));
                        _dataSet.Tables["Meta"].Rows.Add(NewMetaRow);
                    }
                }

            }
            else
            {
                // Logs the response body when there is content, otherwise the status code with a
                // trail naming this method, and then returns the generic report error.
                string errorMessage = response.Content != null ? await response.Content.ReadAsStringAsync() : response.StatusCode.ToString() + " Method: ContainerPermissionsController => AddJSONToDataTable => ExecuteGetAllFolderPermissionsReport";
                await LogManager.Add(errorMessage, HttpStatusCode.BadRequest);
                return await SSUnKnownReportError();
            }

            // The caller copies this DataSet into SQLite; it is not kept anywhere else.
            return _dataSet;
        }

        /// <summary>
        /// Materializes the left-joined view as TempContainers with quoted dotted aliases such as
        /// "container.Value". This lets translated SCIM paths be used directly as column names. It
        /// then returns every row whose Id falls in one page of distinct Ids, so a permission
        /// spread over several joined rows is never split across pages. The total is counted
        /// separately before the temp table is dropped.
        /// </summary>
        [NonAction]
        private DataSet FilterDataFromSQLite(ScimQueryOptions options)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add("Records");
            ds.Tables.Add("TotalRecords");

            StringBuilder strQuery = new StringBuilder();
            strQuery.Append("CREATE TABLE TempContainers AS " +
            " Select ContainerPermission.Id , ContainerPermission.schemas, Container.ContainerPermissionId as \"container.ContainerPermissionId\" ,Container.Display as \"container.Display\",Container.Value as \"container.Value\",Container.ref as \"container.ref\",Container.name as \"container.name\", User.ContainerPermissionId as \"user.ContainerPermissionId\" ,User.Display as \"user.Display\",User.Value as \"user.Value\",User.ref as \"user.ref\",User.Rights as \"user.rights\", groups.ContainerPermissionId as \"group.ContainerPermissionId\" ,groups.Display as \"group.Display\",groups.Value as \"group.Value\",groups.ref as \"group.ref\",groups.Rights as \"group.rights\", Meta.ContainerPermissionId as \"meta.ContainerPermissionId\", Meta.resourceType as \"meta.resourceType\", Meta.created as \"meta.created\", Meta.lastModified as \"meta.lastModified\", Meta.location as \"meta.location\", Meta.version as \"meta.version\" from ContainerPermission " +
            " left join Meta  on ContainerPermission.Id=Meta.ContainerPermissionId left join Container  on ContainerPermission.Id=Container.ContainerPermissionId left join PermissionUser as User on ContainerPermission.Id=User.ContainerPermissionId left join PermissionGroup as groups on ContainerPermission.Id=groups.ContainerPermissionId ");

            // The translated filter is inserted as the where-clause of the CREATE TABLE AS SELECT,
            // so it sees the quoted aliases and the joined source tables.
            if (!string.IsNullOrEmpty(options?.Filter))
            {
                strQuery.Append(" where " + options.Filter + " ");
            }
            // The sort key is used only if it consists of word characters, dots and double quotes;
            // anything else falls back to ordering by Id. An unquoted dotted key such as
            // meta.created is read as table.column against the joined tables (Meta, Container, the
            // User alias), while a quoted one names the alias.
            if (!string.IsNullOrEmpty(options?.SortBy) && Regex.IsMatch(options.SortBy, @"^[\w\.""]+$"))
            {
                strQuery.Append(" Order by " + options.SortBy);
                // The comparison is exact, so only "descending" sorts descending; null,
                // "Descending" or any other value sorts ascending.
                if (options.SortOrder == "descending")
                {
                    strQuery.Append(" DESC");
                }
                else
                {
                    strQuery.Append( " ASC");
                }
            }
            else
            {
                strQuery.Append(" Order by Id ASC ");
            }
            // Pages over distinct Ids: StartIndex 11 with Count 10 gives LIMIT 10 OFFSET (11-1),
            // the eleventh through twentieth Ids, joined back to all of their rows. StartIndex 0
            // gives OFFSET -1, which SQLite treats as zero. A negative Count means no limit in
            // SQLite, and Count 0 returns no rows.
            strQuery.Append("; Select * from TempContainers T1 inner join (Select distinct Id from TempContainers LIMIT " + options.Count.ToString() + " OFFSET (" + options.StartIndex.ToString() + "-1)) as T2 On T1.Id=T2.Id ");

            // Both statements go through one adapter; the CREATE yields no result set, so Records
            // is filled from the Select.
            SQLiteDataAdapter da = new SQLiteDataAdapter(strQuery.ToString(), sqlite_conn);
            da.Fill(ds.Tables["Records"]);
            // The count runs over the whole filtered temp table before the same command drops it.
            SQLiteDataAdapter adp = new SQLiteDataAdapter("Select count( distinct Id) as Total from TempContainers; drop table TempContainers;", sqlite_conn);
            adp.Fill(ds.Tables["TotalRecords"]);
            return ds;
        }

        /// <summary>
        /// The left joins can produce several rows per permission, so only the first row seen for
        /// each Id is turned into an object. The duplicate test compares against the URN-prefixed
        /// Id, since that is how Id is stored. Each result carries a single Rights entry from that
        /// first row.
        /// </summary>
        [NonAction]
        private List<ContainerPermission> ConvertDataSetTOListObject(System.Data.DataTable dt)
        {
            List<ContainerPermission> lst = new List<ContainerPermission>();
            foreach (DataRow dr in dt.Rows)
            {
                ContainerPermission newRecord = new ContainerPermission();
                if (lst.Count(x => x.Id == "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission:" + Convert.ToString(dr["Id"])) == 0)
                {
                    //Set Container Permission Properties
                    newRecord.Id = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission:" + Convert.ToString(dr["Id"]);
                    newRecord.Container.Display = Convert.ToString(dr["container.Display"]);
                    newRecord.Container.Name = Convert.ToString(dr["container.Name"]);
                    // The container reference is built by CreateRefField from the stored ref text
                    // and the Container schema URN; the value gets the same URN prefix.
                    newRecord.Container.Ref = new Uri(CreateRefField(Convert.ToString(dr["container.ref"]), "urn:ietf:params:scim:schemas:pam:1.0:Container"));
                    newRecord.Container.Value = "urn:ietf:params:scim:schemas:pam:1.0:Container:" + Convert.ToString(dr["container.Value"]);

                    //Set User or Group Properties
                    if (!string.IsNullOrEmpty(Convert.ToString(dr["user.Value"])))
                    {
                        newRecord.User.Display = Convert.ToString(dr["user.Display"]);
                        newRecord.User.Ref = new Uri(CreateRefField(Convert.ToString(dr["user.ref"]), "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User"));
                        newRecord.User.Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(dr["user.Value"]);
                        newRecord.Rights = new[] { Convert.ToString(dr["user.rights"]) };
                    }
                    else if (!string.IsNullOrEmpty(Convert.ToString(dr["group.Value"])))
                    {
                        newRecord.Group.Display = Convert.ToString(dr["group.Display"]);
                        newRecord.Group.Ref = new Uri(CreateRefField(Convert.ToString(dr["group.ref"]), "urn:ietf:params:scim:schemas:core:2.0:Group"));
                        newRecord.Group.Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(dr["group.Value"]);
                        newRecord.Rights = new[] { Convert.ToString(dr["group.rights"]) };
                    }

                    //Set Meta
                    newRecord.Meta.ResourceType = Convert.ToString(dr["Meta.resourceType"]);
                    // SpecifyKind only labels the parsed time as UTC without shifting it. A null
                    // cell becomes DateTime.MinValue, and text that cannot be parsed throws.
                    newRecord.Meta.Created = DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.created"]), DateTimeKind.Utc);
                    newRecord.Meta.LastModified = DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.lastModified"]), DateTimeKind.Utc);
                    newRecord.Meta.Location = new Uri(CreateRefField(Convert.ToString(dr["Meta.location"]), "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission"));
                    newRecord.Meta.Version = Convert.ToString(dr["Meta.version"]);
                    lst.Add(newRecord);
                }
            }
            return lst;
        }
        /// <summary>
        /// Starts from every attribute path of this resource. A non-empty Attributes list replaces
        /// it in lowercase, and each excluded attribute is removed after lowercasing. Dotted paths
        /// are then cut to their leaf name, so SerializeToMinimalJson receives names such as
        /// "display" or "$ref" with no parent.
        /// </summary>
        [NonAction]
        public JToken IncludeAndExcludeFields( string data, ScimQueryOptions options)
        {
            var fields = new string[] { "id","schemas","meta.resourcetype", "meta.created", "meta.lastmodified", "meta.location", "meta.version", "container.name", "container.value", "container.$ref", "container.display", "user.value", "user.$ref", "user.display", "user.rights", "group.value", "group.$ref", "group.display", "group.rights" };
            List<string> AllFields = new List<string>(fields);
            // Attributes replaces the default list rather than adding to it, so id and schemas
            // appear only if named.
            if (options.Attributes.Count > 0) { AllFields = options.Attributes.ConvertAll(d => d.ToLower()); }
            // Excluding a parent name such as "meta" removes nothing, since the list holds only
            // full dotted paths and top-level names.
            if (options.ExcludedAttributes.Count > 0)
            {
                foreach (string attribute in options.ExcludedAttributes)
                    AllFields.Remove(attribute.ToLower());
            }
            List<string> items = new List<string>();
            foreach (string t in AllFields)
                {
                    if (t.Contains("meta.") || t.Contains("container.") || t.Contains("user.") || t.Contains("group."))
                    {
                        // Splitting on the matched prefix keeps the part after it, so
                        // "user.rights" becomes "rights" and "container.$ref" becomes "$ref". As a
                        // result, "container.value" and "user.value" both reduce to "value".
                        items.Add(t.Split(new[] { "meta.", "container.", "user.","group." }, StringSplitOptions.None)[1]);
                    }
                    else
                    {
                        items.Add(t);
                    }

                }
            return JsonHelper.SerializeToMinimalJson(JToken.Parse(data), items);
        }
         
        /// <summary>
        /// Creates a folder permission: Mandatory checks the body and swaps URNs for ids, the
        /// rights text is split into two role names, the result is posted to
        /// SS_CreateFolderPermission, and the server's reply is returned as a 201 SCIM resource.
        /// </summary>
        [AcceptVerbs("POST")]
        public async Task<IActionResult> Post([FromBody] ContainerPermission permission)
        {
            if (permission != null)
            {
                var result = await Mandatory(permission);

                if (result is IActionResult) { return result as IActionResult; }

                permission = (ContainerPermission)result;

                // Only the first Rights entry is read. "Edit|View" gives folder role Edit and
                // secret role View; a value with no pipe sets just the folder role, leaving the
                // secret role at "View". Parts after the second pipe are ignored. Mandatory
                // rejects only a null Rights, so an empty array makes Rights[0] throw.
                char[] delimiters = { '|' };

                var containerPermission = "View";
                var privilegedDataPermission = "View";

                string currRights = permission.Rights[0];
                if (delimiters.Any(currRights.Contains))
                {
                    containerPermission = currRights.Split(delimiters)[0];
                    privilegedDataPermission = currRights.Split(delimiters)[1];
                }
                else
                {
                    containerPermission = currRights;
                }

                // Both role names are passed through SetPermission, checked against the
                // containerPermissions and privilegedDataPermissions lists respectively.
                containerPermission = await SetPermission(containerPermissions, "container permission", containerPermission);
                privilegedDataPermission = await SetPermission(privilegedDataPermissions, "privilegeddata permission", privilegedDataPermission);

                Dictionary<string, string> body = new Dictionary<string, string>();
                // These values are the ids Mandatory put in place of the client's URNs; a missing
                // group or user is sent as null.
                body.Add("folderId", permission.Container?.Value);
                body.Add("groupId", permission.Group?.Value);
                body.Add("userId", permission.User?.Value);
                body.Add("secretAccessRoleName", privilegedDataPermission);
                body.Add("folderAccessRoleName", containerPermission);
                body.Add("userName", permission.User?.Name);

                var response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateFolderPermission)), body, await SSBaseUrl(), await PlatformBaseUrl());

                if (response.IsSuccessStatusCode)
                {
                    //Converting the result to a folder permission object for easier retrieval of properties.
                    var resource = JsonConvert.DeserializeObject<SecretServerFolderPermission>(await response.Content.ReadAsStringAsync());

                    //Setting SCIM object using Secret Server folder permission object properties
                    ContainerPermission model = new ContainerPermission();
                    // The reply fills both group and user members whether or not the permission
                    // has both. Both timestamps are now, passed to RemoveSeconds with
                    // TicksPerMillisecond * 1000, that is 10,000,000 ticks or one second.
                    model.Id = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission:" + Convert.ToString(resource.id);
                    model.Container.Value = "urn:ietf:params:scim:schemas:pam:1.0:Container:" + Convert.ToString(resource.folderId);
                    model.Group.Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(resource.groupId);
                    model.Group.Display = Convert.ToString(resource.groupName);
                    model.User.Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(resource.userId);
                    model.User.Display = Convert.ToString(resource.userName);
                    model.Rights = new[] { resource.folderAccessRoleName };
                    model.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow, TimeSpan.TicksPerMillisecond * 1000), DateTimeKind.Utc);
                    model.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow, TimeSpan.TicksPerMillisecond * 1000), DateTimeKind.Utc);
                    // model.Id already holds the full URN, so the location ends in that URN form,
                    // for example ".../v2/ContainerPermissions/urn:...:ContainerPermission:12".
                    model.Meta.Location = new Uri(SCIMBaseUrl + "v2/ContainerPermissions/" + model.Id);
                    // A successful creation answers 201 with empty members removed.
                    return await System.Threading.Tasks.Task.FromResult(new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(model))) { StatusCode = 201 });
                }
                else
                {
                    return await SSErrorResponse(response);
                }
            }
            return await InvalidSchema();
        }

        /// <summary>
        /// Replaces a folder permission. It follows the same validation and rights split as Post,
        /// also accepts OPTIONS, and sends the route id in both the body and the URL.
        /// </summary>
        [AcceptVerbs(new string[] { "PUT", "OPTIONS" }), Route("{permissionId}")]
        public async Task<IActionResult> Put(string permissionId, [FromBody] ContainerPermission permission)
        {
            if (permission != null)
            {
                 var result = await Mandatory(permission);

                if (result is IActionResult) { return result as IActionResult; }

                permission = (ContainerPermission)result;

                char[] delimiters = { '|' };

                var containerPermission = "View";
                var privilegedDataPermission = "View";

                string currRights = permission.Rights[0];
                if (delimiters.Any(currRights.Contains))
                {
                    containerPermission = currRights.Split(delimiters)[0];
                    privilegedDataPermission = currRights.Split(delimiters)[1];
                }
                else
                {
                    containerPermission = currRights;
                }

                containerPermission = await SetPermission(containerPermissions, "container permission", containerPermission);
                privilegedDataPermission = await SetPermission(privilegedDataPermissions, "privilegeddata permission", privilegedDataPermission);

                // Any id in the body must resolve through UniqueResource to a containerpermissions
                // resource whose Id equals the route id, or the request ends as not found. A body
                // without an id skips this check.
                var uniqueResource = UniqueResource.GetInstance(permission.Id);

                if (!string.IsNullOrEmpty(permission.Id) && (uniqueResource is null || uniqueResource?.ResourceType is not "containerpermissions" || uniqueResource.Id != permissionId))
                {
                    return await ResourceNotFound(permission.Id, "The resource type does not match.");
                }

                Dictionary<string, string> body = new Dictionary<string, string>();
                body.Add("id", permissionId);
                body.Add("folderId", permission.Container?.Value);
                body.Add("groupId", permission.Group?.Value);
                body.Add("userId", permission.User?.Value);
                body.Add("secretAccessRoleName", privilegedDataPermission);
                body.Add("folderAccessRoleName", containerPermission);
                body.Add("userName", permission.User?.Name);

                // The route id is appended as given to the folder-permission endpoint.
                var response = await _httpClientHelper.PutURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateFolderPermission) + permissionId), body, await SSBaseUrl(), await PlatformBaseUrl());

                if (response.IsSuccessStatusCode)
                {
                    //Converting the result to a folder permission object for easier retrieval of properties.
                    var resource = JsonConvert.DeserializeObject<SecretServerFolderPermission>(await response.Content.ReadAsStringAsync());

                    //Setting SCIM object using Secret Server folder permission object properties
                    ContainerPermission model = new ContainerPermission();
                    // As in Post, the reply is rebuilt into a SCIM model with both timestamps set
                    // to now, but the status here is 200.
                    model.Id = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission:" + Convert.ToString(resource.id);
                    model.Container.Value = "urn:ietf:params:scim:schemas:pam:1.0:Container:" + Convert.ToString(resource.folderId);
                    model.Group.Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(resource.groupId);
                    model.Group.Display = Convert.ToString(resource.groupName);
                    model.User.Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(resource.userId);
                    model.User.Display = Convert.ToString(resource.userName);
                    model.Rights = new[] { resource.folderAccessRoleName };
                    model.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow, TimeSpan.TicksPerMillisecond * 1000), DateTimeKind.Utc);
                    model.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow, TimeSpan.TicksPerMillisecond * 1000), DateTimeKind.Utc);
                    model.Meta.Location = new Uri(SCIMBaseUrl + "v2/ContainerPermissions/" + model.Id);
                    return await System.Threading.Tasks.Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(model))));
                }
                else
                {
                    return await SSErrorResponse(response);
                }
            }
            return await InvalidSchema();
        }


        /// <summary>
        /// Applies SCIM PATCH by first fetching the current folder permission and then editing it.
        /// Only add or replace on "rights" is supported: id is refused as immutable, any other path
        /// and every remove goes to Mutability, and unknown operation types are skipped. If the
        /// loop ends without returning, the final line passes the fetched, successful response to
        /// SSErrorResponse.
        /// </summary>
        [Route("{permissionId}"), HttpPatch()]
        public async Task<IActionResult> Patch(string permissionId, [FromBody] PatchRequest patchRequest)
        {
            IActionResult patchError;
            if ((patchError = await CheckPatchError(patchRequest)) != null)
            {
                return patchError;
            }

            var cpResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateFolderPermission + permissionId)), await SSBaseUrl(), await PlatformBaseUrl());

            if (cpResponse.IsSuccessStatusCode)
            {
                var secretServerFolderPermission = JsonConvert.DeserializeObject<SecretServerFolderPermission>(await cpResponse.Content.ReadAsStringAsync());

                foreach (Operation operation in patchRequest.Operations)
                {
                    // FindField resolves the operation's path; a null or empty result is kept
                    // unchanged, and anything else is lowercased for the comparisons below.
                    string? path = await FindField(operation.Path);

                    path = string.IsNullOrEmpty(path) ? path : path.ToLower();

                    if (path == "id")
                    {
                        return await Mutability("id");
                    }

                    switch (operation.OperationType.ToLower())
                    {
                        case "add":
                        case "replace":
                            switch (path)
                            {
                                case "rights":

                                    //Check if operation value is JArray and convert to ContainerPermissionRights
                                    if (operation.Value is JArray)
                                    {
                                        try
                                        {
                                            var rightsResults = JsonConvert.DeserializeObject<List<ContainerPermissionRights>>(Convert.ToString(operation.Value));
                                            operation.Value = rightsResults[0].Value;
                                        }
                                        catch (Exception ex)
                                        {
                                            return await UnSupportedValueAttribute(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                        }
                                    }

                                    char[] delimiters = { '|' };

                                    var containerPermission = "View";
                                    var privilegedDataPermission = "View";

                                    // From here the text is split exactly as in Post: "Owner"
                                    // alone sets the folder role and leaves the secret role at
                                    // "View".
                                    string currRights = operation.Value;
                                    if (delimiters.Any(currRights.Contains))
                                    {
                                        containerPermission = currRights.Split(delimiters)[0];
                                        privilegedDataPermission = currRights.Split(delimiters)[1];
                                    }
                                    else
                                    {
                                        containerPermission = currRights;
                                    }

                                    containerPermission = await SetPermission(containerPermissions, "container permission", containerPermission);
                                    privilegedDataPermission = await SetPermission(privilegedDataPermissions, "privilegeddata permission", privilegedDataPermission);

                                    secretServerFolderPermission.folderAccessRoleName = containerPermission;
                                    secretServerFolderPermission.secretAccessRoleName = privilegedDataPermission;
                                    // Earlier rights operations only update the fetched object;
                                    // the PUT is sent once, when the current operation is the last
                                    // in the request. The break leaves the inner switch, and the
                                    // break after it leaves the outer one, so the loop moves on to
                                    // the next operation.
                                    if (operation != patchRequest.Operations.Last())
                                        break;

                                    // The whole fetched object, with both role names replaced, is
                                    // sent back as JSON to the same endpoint.
                                    string body = (JsonConvert.SerializeObject(secretServerFolderPermission));

                                    var response = await _httpClientHelper.PutJSONURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolderPermission + permissionId), body, await SSBaseUrl(), await PlatformBaseUrl());

                                    if (!response.IsSuccessStatusCode)
                                    {

                                        return await SSErrorResponse(response);
                                    }
                                    else
                                    {
                                        //Setting SCIM object using Secret Server folder permission object properties
                                        ContainerPermission model = new ContainerPermission();
                                        // The reply is built from the local edited object rather
                                        // than from the PUT response body, with both timestamps
                                        // set to now.
                                        model.Id = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission:" + Convert.ToString(secretServerFolderPermission.id);
                                        model.Container.Value = "urn:ietf:params:scim:schemas:pam:1.0:Container:" + Convert.ToString(secretServerFolderPermission.folderId);
                                        model.Group.Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + Convert.ToString(secretServerFolderPermission.groupId);
                                        model.Group.Display = Convert.ToString(secretServerFolderPermission.groupName);
                                        model.User.Value = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + Convert.ToString(secretServerFolderPermission.userId);
                                        model.User.Display = Convert.ToString(secretServerFolderPermission.userName);
                                        model.Rights = new[] { secretServerFolderPermission.folderAccessRoleName };
                                        model.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow, TimeSpan.TicksPerMillisecond * 1000), DateTimeKind.Utc);
                                        model.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow, TimeSpan.TicksPerMillisecond * 1000), DateTimeKind.Utc);
                                        model.Meta.Location = new Uri(SCIMBaseUrl + "v2/ContainerPermissions/" + model.Id);
                                        return await System.Threading.Tasks.Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(model))));
                                    }
                                default:
                                    // Any path other than rights, including a null path, is
                                    // answered through Mutability.
                                    return await Mutability(path);
                            }
                            break;
                        case "remove":
                            switch (path)
                            {
                                default:
                                    // Remove is never applied; every path, including rights, is
                                    // answered through Mutability.
                                    return await Mutability(path);
                            }
                        default:
                            break;
                    }
                }
            }
            return await SSErrorResponse(cpResponse);
        }


        /// <summary>
        /// Forwards the route id to the folder-permission endpoint and answers 204 on success,
        /// otherwise the server's error through SSErrorResponse.
        /// </summary>
        [Route("{permissionId}"), HttpDelete()]
        public async Task<IActionResult> Delete(string permissionId)
        {
            var response = await _httpClientHelper.DeleteURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateFolderPermission + permissionId), await SSBaseUrl(), await PlatformBaseUrl());

            if (response.IsSuccessStatusCode)
            {
                return new NoContentResult();
            }
            else
            {
                return await SSErrorResponse(response);
            }
        }

        /// <summary>
        /// Returns either an IActionResult describing the first problem found or the same
        /// permission with its URN values replaced by resolved ids. Container, then user-or-group,
        /// then non-null Rights are required; group, user and container are then resolved in that
        /// order through IsGroupEnabled, IsUserEnabled and IsContainerEnabled. A body naming both a
        /// user and a group has both resolved and both sent.
        /// </summary>
        [NonAction]
        public async Task<object> Mandatory(ContainerPermission permission)
        {
            object response;
            if (string.IsNullOrEmpty(permission.Container.Value))
            {
                return await AttributeRequired("container");
            }
            if (string.IsNullOrEmpty(permission.Group.Value) && string.IsNullOrEmpty(permission.User.Value))
            {
                return await AttributeRequired("user or group");
            }
            if (permission.Rights == null)
            {
                return await InvalidSchema();
            }

            if (!string.IsNullOrEmpty(permission.Group.Value))
            {
                response = await IsGroupEnabled(permission.Group.Value);
                if (response is IActionResult) { return response; }
                // The resolver's UniqueResource Id replaces the client's value, so the body posted
                // later carries the plain id.
                permission.Group.Value = ((UniqueResource)response).Id;
            }

            if (!string.IsNullOrEmpty(permission.User.Value))
            {
                response = await IsUserEnabled(permission.User.Value);

                if (response is IActionResult) { return response; }
                permission.User.Value = ((UniqueResource)response).Id;
            }

            // The container is resolved last, so a group or user problem is reported before any
            // container problem.
            response = await IsContainerEnabled(permission.Container.Value);

            if (response is IActionResult) { return response; }
            permission.Container.Value = ((UniqueResource)response).Id;
            return permission;
        }
    }
}
