/*
 * Serves SCIM endpoints for permissions that tie one secret to a user or a group, with Secret
 * Server as the store behind them. Reads run a Secret Server report of all secret permissions and
 * load its rows into an in-memory DataSet. They then copy those rows into SQLite tables, so SQLite
 * applies the translated SCIM filter, sort and paging before the rows are folded back into one
 * object per permission. Post and Put first pass the body through Mandatory, which resolves the
 * secret, user and group ids, while Patch fetches the current permission and changes only its
 * rights. The sqlite_conn connection is shared across calls: CreateSQLiteTable opens it,
 * FilterDataFromSQLite reads through it, and Query closes it in its finally block.
 */
using SCIM.Extensions;
using SCIMConnector.Models.Patch;
using System.Data;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.PrivilegedData;
using SCIM.Querying;
using SecretServer.Model;
using Microsoft.AspNetCore.Authorization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;

namespace SCIM.Controllers
{
    /// <summary>
    /// Every action runs only for callers in the Application role and passes through the
    /// SSTokenFilter, Log and UniqueResourceFilter filters first.
    /// </summary>
    [Route("v2/PrivilegedDataPermissions"), Authorize(Roles = "Application"), ServiceFilter(typeof(SSTokenFilter)), Log, ServiceFilter(typeof(UniqueResourceFilter))]
    public class PrivilegedDataPermissionsController : BaseController
    {
        /// <summary>
        /// Kept alongside the base class copy so the actions can call PostURI, PutURI, PutJSONURI,
        /// GetURI and DeleteURI directly against Secret Server.
        /// </summary>
        private readonly HTTPClientHelper _httpClientHelper;

        /// <summary>
        /// The same HTTPClientHelper instance goes to the base constructor and is also stored in
        /// _httpClientHelper.
        /// </summary>
        public PrivilegedDataPermissionsController(ConfigManager configManager,
        HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
        }
        /// <summary>
        /// Fetches one permission by reusing the list query with a filter on id. Only an Ok result
        /// with exactly one resource is returned. Zero matches, several matches, or any error
        /// result from Query all become a not-found response naming the schema-prefixed id.
        /// </summary>
        [Route("{permissionId}"), HttpGet]
        public async Task<IActionResult> Get(string permissionId)
        {
            var scimOptions = new ScimQueryOptions();
            // The route id is placed into filter text, so it goes through the same rewrite and SQL
            // translation as a client filter; for example, id 42 gives "id eq 42".
            scimOptions.Filter = "id eq " + permissionId;         
            var scimQuery = await Query(scimOptions);
            if (scimQuery is OkObjectResult okObject)
            {
                var queryResult = (ScimListResponse)okObject.Value;
                if (queryResult.Resources.Count() == 1)
                {
                    var resource = queryResult.Resources.FirstOrDefault();
                    // The resource is round-tripped through its JSON string into a
                    // PrivilegedDataPermission and then passed through RemoveEmptyChildren before
                    // being returned.
                    PrivilegedDataPermission permission = JsonConvert.DeserializeObject<PrivilegedDataPermission>(Convert.ToString(resource));
                    return Ok(JsonHelper.RemoveEmptyChildren(JToken.FromObject(permission)));
                }
            }
            return await ResourceNotFound($"{ScimConstants.SCHEMAS.PrivilegedDataPermission}:{permissionId}", "");
        }

        /// <summary>
        /// List endpoint: the query string binds to ScimQueryOptions and is handed to Query
        /// unchanged.
        /// </summary>
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
        {
            return await Query(options);
        }

        /// <summary>
        /// Builds a SCIM list response in fixed steps: open SQLite and create the tables, fetch the
        /// report into a DataSet and insert it, translate the filter and sort, run the SQL, fold
        /// rows into objects, trim attributes, and wrap the result. Failures in each phase map to a
        /// different error response.
        /// </summary>
        [NonAction]
        private async Task<IActionResult> Query(ScimQueryOptions options)
        {
            // Cleared so the finally block only closes a connection opened during this call.
            sqlite_conn = null;
            DataSet queryResult;
            // Stays an empty object unless the inner block succeeds; every failure path returns
            // before it is read.
            dynamic resources = new object();
            // With no bound options, the query falls back to the first page of 10 with no filter.
            if (options is null)
            {
                options = new ScimQueryOptions
                {
                    StartIndex = 1,
                    Count = 10,
                    Filter = string.Empty,
                };
            }
            else
            {
                // A bare "privilegeddata" attribute is rewritten to its value sub-attribute, so
                // "PrivilegedData eq 12" becomes "privilegeddata.value eq 12". A filter that
                // already names a sub-attribute, such as "privilegeddata.display", is left alone.
                // The rewrite lowercases the whole filter.
                if (options.Filter is not null && options.Filter.ToLower().Contains("privilegeddata") && (!options.Filter.ToLower().Contains("privilegeddata.")))
                {
                    options.Filter = options.Filter.ToLower().Replace("privilegeddata", "privilegeddata.value");
                }
            }
            // Captured after the rewrite but before SQL translation, so a failed translation is
            // reported with the filter text the client sent.
            var origin_filter = options.Filter;

            try
            {
              

                // Must run first: it opens sqlite_conn, which both the insert and the filtering
                // step use.
                CreateSQLiteTable();

                // get json and insert into datatable
                var result = await AddJSONToDataTable();
                // AddJSONToDataTable returns either the filled DataSet or an IActionResult for a
                // report failure. The failure result is returned to the client as it is, and the
                // finally block still closes the connection.
                if (result is DataSet)
                {
                    DataSet ds = result as DataSet;
                    InsertDataIntoSqliteTable(ds);

                }
                else
                {
                    // report failed
                    return (IActionResult)result;
                }
            
                // Any exception in this inner block, whether from filter translation, the SQL
                // query or the folding and trimming of rows, is reported as a malformed filter
                // together with the original filter text.
                try
                {

                    var filter = new ScimFilter();

                    // Lowercasing also lowercases the filter's values. The text columns in
                    // CreateSQLiteTable use COLLATE NOCASE, so a stored "Admins" still compares
                    // equal to "admins". The sort attribute is lowercased before it goes through
                    // ChangeDateColumn.
                    options.Filter = filter.FormatStringSQLite(options.Filter?.ToLower()).ToString();
                    options.SortBy = filter.ChangeDateColumn(options.SortBy?.ToLower());

                    var ds = FilterDataFromSQLite(options);

                    // Only the Records table is folded, one object per Id. It is serialized to
                    // JSON text because IncludeAndExcludeFields takes JSON text as input.
                    resources = IncludeAndExcludeFields(JsonConvert.SerializeObject(ConvertDataSetTOListObject(ds.Tables["Records"])), options);
                    queryResult = ds;


                }
                catch (Exception e)
                {
                    return await FilterNotInProperFormat(origin_filter, e.InnerException is null ? e.Message : e.InnerException.Message);
                }
            }
            catch (InvalidOperationException e)
            {
                return await SQLiteErrorResponse(e.InnerException is null ? e.Message : e.InnerException.Message);
            }
            catch (Exception e)
            {
                return await SSUnKnownReportError(e.InnerException is null ? e.Message : e.InnerException.Message);
            }
            finally
            {
                // close connection
                if (sqlite_conn is not null && sqlite_conn.State == System.Data.ConnectionState.Open)
                {
                    sqlite_conn.Close();
                }

            }



            var queryResponse = new ScimListResponse();
            // The total counts distinct permission ids that match the filter across all pages. It
            // is read from the single row that the count query in FilterDataFromSQLite fills.
            queryResponse.TotalResults = Convert.ToInt32(queryResult.Tables["TotalRecords"].Select().FirstOrDefault()["Total"]);

            // A StartIndex of 0 or less is reported as 1.
            queryResponse.StartIndex = options.StartIndex > 0 ? options.StartIndex : 1;
            // Echoes the requested Count rather than the number of resources returned, so a last
            // page holding 3 items with Count 10 still reports 10.
            queryResponse.ItemsPerPage = options.Count;
            queryResponse.Resources = resources;

            return new OkObjectResult(queryResponse);
        }

        /// <summary>
        /// Builds the empty in-memory schema for the report rows. It has a parent table keyed by
        /// permission Id and four child tables (privileged data, user, group, meta), each linked to
        /// the parent by a DataRelation on PrivilegedDataPermissionId.
        /// </summary>
        [NonAction]
        public DataSet CreateDataSet()
        {
            DataSet _dataSet = new DataSet();

            DataTable _dataTable = new DataTable();
            DataTable _dataTableValue = new DataTable();
            DataTable _dataTableSecretPermissionUser = new DataTable();
            DataTable _dataTableSecretPermissionGroup = new DataTable();
            DataTable _dataTableMeta = new DataTable();

            _dataTable.TableName = "PrivilegedDataPermissions";
            _dataTableValue.TableName = "PrivilegedData";
            _dataTableSecretPermissionUser.TableName = "SecretPermissionUser";
            _dataTableMeta.TableName = "Meta";
            _dataTableSecretPermissionGroup.TableName = "SecretPermissionGroup";

            DataColumn Id = _dataTable.Columns.Add("Id", typeof(string));
            // The primary key makes Id unique, so a second report row with the same permission id
            // throws a ConstraintException when its parent row is added.
            _dataTable.PrimaryKey = new DataColumn[] { Id };
            _dataTable.Columns.Add("schemas", typeof(string));
            _dataSet.Tables.Add(_dataTable);

            _dataTableValue.Columns.Add("PrivilegedDataPermissionId", typeof(string));
            _dataTableValue.Columns.Add("Value", typeof(string));
            _dataTableValue.Columns.Add("ref", typeof(string));
            _dataTableValue.Columns.Add("Display", typeof(string));
            _dataSet.Tables.Add(_dataTableValue);
            // Adding a relation to the DataSet also creates a foreign key constraint by default,
            // so a child row can only be added once a parent row with that Id exists.
            // AddJSONToDataTable adds the parent row first for this reason.
            var relationValue = new DataRelation("_relContainer", _dataSet.Tables["PrivilegedDataPermissions"].Columns["Id"], _dataSet.Tables["PrivilegedData"].Columns["PrivilegedDataPermissionId"]);
            _dataSet.Relations.Add(relationValue);

            _dataTableSecretPermissionUser.Columns.Add("PrivilegedDataPermissionId", typeof(string));
            _dataTableSecretPermissionUser.Columns.Add("Value", typeof(string));
            _dataTableSecretPermissionUser.Columns.Add("ref", typeof(string));
            _dataTableSecretPermissionUser.Columns.Add("Display", typeof(string));
            _dataTableSecretPermissionUser.Columns.Add("rights", typeof(string));
            _dataSet.Tables.Add(_dataTableSecretPermissionUser);
            var relationUser = new DataRelation("_relUser", _dataSet.Tables["PrivilegedDataPermissions"].Columns["Id"], _dataSet.Tables["SecretPermissionUser"].Columns["PrivilegedDataPermissionId"]);
            _dataSet.Relations.Add(relationUser);

            _dataTableSecretPermissionGroup.Columns.Add("PrivilegedDataPermissionId", typeof(string));
            _dataTableSecretPermissionGroup.Columns.Add("Value", typeof(string));
            _dataTableSecretPermissionGroup.Columns.Add("ref", typeof(string));
            _dataTableSecretPermissionGroup.Columns.Add("Display", typeof(string));
            _dataTableSecretPermissionGroup.Columns.Add("rights", typeof(string));
            _dataSet.Tables.Add(_dataTableSecretPermissionGroup);
            var relationGroup = new DataRelation("_relGroup", _dataSet.Tables["PrivilegedDataPermissions"].Columns["Id"], _dataSet.Tables["SecretPermissionGroup"].Columns["PrivilegedDataPermissionId"]);
            _dataSet.Relations.Add(relationGroup);


            _dataTableMeta.Columns.Add("PrivilegedDataPermissionId", typeof(string));
            _dataTableMeta.Columns.Add("ResourceType", typeof(string));
            // Created and LastModified hold DateTime values, while the epoch columns hold the same
            // instants as Int64 values from DateTimeUtils.ConvertDateTimetoUTCSecond.
            _dataTableMeta.Columns.Add("Created", typeof(DateTime));
            _dataTableMeta.Columns.Add("LastModified", typeof(DateTime));
            _dataTableMeta.Columns.Add("location", typeof(string));
            _dataTableMeta.Columns.Add("Version", typeof(string));
            _dataTableMeta.Columns.Add("epochcreated", typeof(Int64));
            _dataTableMeta.Columns.Add("epochlastModified", typeof(Int64));
            _dataSet.Tables.Add(_dataTableMeta);
            var relationMeta = new DataRelation("_relMeta", _dataSet.Tables["PrivilegedDataPermissions"].Columns["Id"], _dataSet.Tables["Meta"].Columns["PrivilegedDataPermissionId"]);
            _dataSet.Relations.Add(relationMeta);

            return _dataSet;
        }
        /// <summary>
        /// Produces the DataSet of all secret permissions. It gets a report id from CreateReport
        /// using the SQL text in SqlQuery/SS_Report_All_Secrets_Permission.sql, then posts that id
        /// to Secret Server to run the report. The return type is object because the result is
        /// either the DataSet or an IActionResult.
        /// </summary>
        [NonAction]
        public async Task<object> AddJSONToDataTable()
        {
            HttpResponseMessage response = null;
            //****    Get Token   ****
            var reportId = await CreateReport(ScimConstants.SS_URL.SS_Report_All_Secrets_Permission, ScimConstants.SS_URL.SS_SecretCategoryID, System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_All_Secrets_Permission.sql")), ScimConstants.SS_URL.SS_Report_All_Secrets_Permission);
            // A failed report set-up already comes back as an IActionResult and is handed to Query
            // unchanged.
            if(reportId is IActionResult)
            {
                return reportId;
            }
            var body = new Dictionary<string, string>();
            body.Add("id", Convert.ToString(reportId));
            // The report is run by posting a body whose only entry is "id"; both the Secret Server
            // and platform base URLs go to the helper along with the request URI.
            response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());

            DataSet _dataSet = CreateDataSet();
            if (response.IsSuccessStatusCode)
            {
                // Deserialize SecretServer secrets permissions Response
                var responseContent = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await response.Content.ReadAsStringAsync());

                // An empty report leaves the DataSet with no rows, so the query answers with zero
                // resources rather than an error.
                if (Enumerable.Count(responseContent.rows)>0)
                {
                    // Each report row is read by position: 0 the permission id, 1 the secret id, 2
                    // the privileged data display, 3 the group id, 5 the user id, 7 the rights, 8
                    // the user or group display, and 9 and 10 the created and last-modified times.
                    // Positions 4 and 6 are not read.
                    foreach (var item in responseContent.rows)
                    {
                        var row = _dataSet.Tables["PrivilegedDataPermissions"].NewRow();


                        row["Id"] = item[0];

                        row["schemas"] = "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission";
                        _dataSet.Tables["PrivilegedDataPermissions"].Rows.Add(row);

                        var rowValue = _dataSet.Tables["PrivilegedData"].NewRow();
                        rowValue["PrivilegedDataPermissionId"] = item[0];
                        rowValue["Value"] = item[1];
                        // The ref is the SCIM base URL plus the raw secret id; for example, secret
                        // 7 gives "{SCIMBaseUrl}v2/PrivilegedData/7".
                        rowValue["ref"] = SCIMBaseUrl + "v2/PrivilegedData/" + item[1];
                        rowValue["Display"] = item[2];
                        _dataSet.Tables["PrivilegedData"].Rows.Add(rowValue);

                        // A non-null user id at position 5 makes the row a user permission;
                        // otherwise the group id at position 3 is used. Each permission therefore
                        // lands in exactly one of the two child tables, and positions 8 and 7 fill
                        // display and rights in both cases.
                        if (item[5] is not null)
                        {
                            var rowUser = _dataSet.Tables["SecretPermissionUser"].NewRow();
                            
                            rowUser["PrivilegedDataPermissionId"] = item[0];
                            rowUser["Value"] = item[5];
                            rowUser["ref"] = SCIMBaseUrl + "v2/users/" + item[5];
                            rowUser["Display"] = item[8];
                            rowUser["rights"] = item[7];

                            _dataSet.Tables["SecretPermissionUser"].Rows.Add(rowUser);

                        }
                        else
                        {
                            var rowGroup = _dataSet.Tables["SecretPermissionGroup"].NewRow();
                            rowGroup["PrivilegedDataPermissionId"] = item[0];
                            rowGroup["Value"] = item[3];
                            rowGroup["ref"] = SCIMBaseUrl + "v2/groups/" + item[3];
                            rowGroup["Display"] = item[8];
                            rowGroup["rights"] = item[7];

                            _dataSet.Tables["SecretPermissionGroup"].Rows.Add(rowGroup);
                        }
                        var rowMeta = _dataSet.Tables["Meta"].NewRow();
                        rowMeta["PrivilegedDataPermissionId"] = item[0];
                        rowMeta["ResourceType"] = "PrivilegedDataPermission";
                        // "Location" and "lastModified" differ in case from the columns "location"
                        // and "LastModified". The DataRow indexer falls back to a case-insensitive
                        // match, so the values still land in those columns.
                        rowMeta["Location"] = SCIMBaseUrl + "v2/PrivilegedDataPermissions/" + item[0];
                        // Convert.ToDateTime turns a null cell into DateTime.MinValue and throws a
                        // FormatException on unparsable text. Query then reports that exception as
                        // an unknown report error.
                        rowMeta["Created"] = Convert.ToDateTime(item[9]);
                        rowMeta["lastModified"] = Convert.ToDateTime(item[10]);
                        rowMeta["epochcreated"] = DateTimeUtils.ConvertDateTimetoUTCSecond(Convert.ToDateTime(item[9]));
                        rowMeta["epochlastModified"] = DateTimeUtils.ConvertDateTimetoUTCSecond(Convert.ToDateTime(item[10]));
                        _dataSet.Tables["Meta"].Rows.Add(rowMeta);
                    }
                }

            }
            else
            {
                // On a failed report run, the response body is logged, or the status code when
                // there is no content, with a method trail. The caller then gets an unknown report
                // error instead of a DataSet.
                await LogManager.Add(response.Content != null ? await response.Content.ReadAsStringAsync() : response.StatusCode + " Method: PrivilegedDataPermissionsController => AddJSONToDataTable => ExecuteGetAllSecretPermissionsReport", HttpStatusCode.BadRequest);
                return await SSUnKnownReportError();
            }
            return _dataSet;
        }

        /// <summary>
        /// Opens a new connection into sqlite_conn and creates, in one batch, five tables that
        /// mirror CreateDataSet. The connection is left open because the insert and the filtering
        /// query both need it; Query closes it.
        /// </summary>
        [NonAction]
        private void CreateSQLiteTable()
        {
            string sqlCommand;

            // In this schema, created and lastModified are stored as TEXT and the epoch columns as
            // INTEGER.
            sqlCommand = "create table PrivilegedDataPermissions (Id TEXT primary key, schemas TEXT COLLATE NOCASE);" + "create table PrivilegedData" +
                "(PrivilegedDataPermissionId TEXT," + "value TEXT COLLATE NOCASE," + "ref TEXT COLLATE NOCASE, " + "display TEXT COLLATE NOCASE, " +
                "FOREIGN KEY(PrivilegedDataPermissionId) REFERENCES PrivilegedDataPermissions(Id));" +
                "create table SecretPermissionUser " + "(PrivilegedDataPermissionId TEXT," +
                "value TEXT COLLATE NOCASE," + "ref TEXT COLLATE NOCASE, " + "display TEXT COLLATE NOCASE," +
                "rights TEXT COLLATE NOCASE," + 
                "FOREIGN KEY(PrivilegedDataPermissionId) REFERENCES PrivilegedDataPermissions(Id));" +
                "create table SecretPermissionGroup " + "(PrivilegedDataPermissionId TEXT," +
                "value TEXT COLLATE NOCASE," + "ref TEXT COLLATE NOCASE, " + "display TEXT COLLATE NOCASE," +
                "rights TEXT COLLATE NOCASE," + 
                "FOREIGN KEY(PrivilegedDataPermissionId) REFERENCES PrivilegedDataPermissions(Id));" +
                "create table Meta" + "(PrivilegedDataPermissionId TEXT , " +
                "resourceType  TEXT  COLLATE NOCASE, " + "created  TEXT COLLATE NOCASE, " + "lastModified TEXT COLLATE NOCASE, " + "location TEXT COLLATE NOCASE, " +
                "version  TEXT COLLATE NOCASE," +
                "epochcreated INTEGER ," + "epochlastModified INTEGER, " +
                "FOREIGN KEY(PrivilegedDataPermissionId) REFERENCES PrivilegedDataPermissions(Id));";

            sqlite_conn = new SQLiteConnection(GetConnectionString());

            sqlite_conn.Open();

            // create table
            SQLiteCommand cmd = sqlite_conn.CreateCommand();
            cmd.CommandText = sqlCommand;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs two batches on the open connection. The first builds the filtered, sorted join into
        /// TempContainers and reads one page into "Records". The second counts distinct ids into
        /// "TotalRecords" and drops the temp table.
        /// </summary>
        [NonAction]
        private DataSet FilterDataFromSQLite(ScimQueryOptions options)
        {

            DataSet resultDataSet = new DataSet();
            resultDataSet.Tables.Add("Records");
            resultDataSet.Tables.Add("TotalRecords");

            StringBuilder builder = new StringBuilder();
            // Each child column is aliased with a dotted name such as "user.Value", which gives
            // the flat column names that ConvertDataSetTOListObject reads back. The left joins
            // keep permissions that lack a user or group child, leaving those columns null.
            builder.Append("CREATE TABLE TempContainers AS " +
                " Select PrivilegedDataPermissions.Id , PrivilegedDataPermissions.schemas, PrivilegedData.PrivilegedDataPermissionId as \"privilegedData.PrivilegedDataPermissionId\" ,PrivilegedData.Display as \"privilegedData.Display\",PrivilegedData.Value as \"privilegedData.Value\",PrivilegedData.ref as \"privilegedData.ref\", User.PrivilegedDataPermissionId as \"user.PrivilegedDataPermissionId\" ,User.Display as \"user.Display\",User.Value as \"user.Value\",User.ref as \"user.ref\",User.Rights as \"user.rights\", groups.PrivilegedDataPermissionId as \"group.PrivilegedDataPermissionId\" ,groups.Display as \"group.Display\",groups.Value as \"group.Value\",groups.ref as \"group.ref\",groups.Rights as \"group.rights\", Meta.PrivilegedDataPermissionId as \"meta.PrivilegedDataPermissionId\", Meta.resourceType as \"meta.resourceType\", Meta.created as \"meta.created\", Meta.lastModified as \"meta.lastModified\", Meta.location as \"meta.location\", Meta.version as \"meta.version\" from PrivilegedDataPermissions " +
                " left join Meta on PrivilegedDataPermissions.Id=Meta.PrivilegedDataPermissionId" +
                " left join PrivilegedData on PrivilegedDataPermissions.Id=PrivilegedData.PrivilegedDataPermissionId" +
                " left join SecretPermissionUser as User on PrivilegedDataPermissions.Id=User.PrivilegedDataPermissionId" +
                " left join SecretPermissionGroup as groups on PrivilegedDataPermissions.Id=groups.PrivilegedDataPermissionId"
                );

            // The filter, already SQL from FormatStringSQLite, and the ORDER BY apply while
            // TempContainers is created, so the temp table holds only matching rows.
            if (!string.IsNullOrEmpty(options?.Filter))
            {
                builder.Append(" where " + options.Filter + " ");
            }
            // The sort expression is appended only when it consists of word characters, dots and
            // double quotes; anything else, or no sort, falls back to Id ascending.
            if (!string.IsNullOrEmpty(options?.SortBy) && Regex.IsMatch(options.SortBy, @"^[\w\.""]+$"))
            {
                builder.Append(" Order by " + options.SortBy);
                // Only the exact text "descending" gives DESC; any other value, including
                // "Descending", sorts ascending.
                if (options.SortOrder == "descending")
                {
                    builder.Append(" DESC");
                }
                else
                {
                    builder.Append(" ASC");
                }
            }
            else
            {
                builder.Append(" Order by Id ASC ");
            }
            // Paging counts permissions, not joined rows. The subquery takes Count distinct Ids
            // after skipping StartIndex-1, and the join returns every row for those Ids. For
            // example, StartIndex 11 with Count 10 gives OFFSET (11-1)=10 and the rows of the 11th
            // to 20th Ids.
            builder.Append("; Select * from TempContainers T1 inner join (Select distinct Id from TempContainers" +  " LIMIT " + options.Count + " OFFSET (" + options.StartIndex + "-1)" + ") as T2 On T1.Id=T2.Id ");

            var da = new SQLiteDataAdapter(builder.ToString(), sqlite_conn);

            // The CREATE TABLE statement yields no rows, so Fill loads Records from the trailing
            // SELECT.
            da.Fill(resultDataSet.Tables["Records"]);
            
            // The count reads the same temp table, so it reflects the filter but not the paging.
            // Dropping TempContainers lets the next query create it again, since CREATE TABLE
            // fails on an existing name.
            var total = new SQLiteDataAdapter("Select count( distinct Id) as Total from TempContainers; drop table TempContainers;", sqlite_conn);

            total.Fill(resultDataSet.Tables["TotalRecords"]);


            return resultDataSet;
        }
      
        /// <summary>
        /// Returns one object per distinct Id, in order of first appearance; later rows with the
        /// same Id are skipped entirely. Column keys such as "Meta.resourceType" still find
        /// "meta.resourceType" because the DataRow name lookup falls back to a case-insensitive
        /// match.
        /// </summary>
        [NonAction]
        private List<PrivilegedDataPermission> ConvertDataSetTOListObject(DataTable dt)
        {
            //convert mulit joins results to meaning objects
            //Returning objects that have multiple join tables have multiple data rows.
            //Need to convert mutliple rows in to relational nested objects based on unique ID for ids that have multiple rows
            var PrivilegedDataPermissions = new List<PrivilegedDataPermission>();
            foreach (DataRow dr in dt.Rows)
            {
                var privilegedDataPermission = new PrivilegedDataPermission();
                // Compares against the schema-prefixed form because that is how Id is stored on
                // objects already in the list.
                if (PrivilegedDataPermissions.Count(x => x.Id == $"{ScimConstants.SCHEMAS.PrivilegedDataPermission}:" + Convert.ToString(dr["Id"])) == 0)
                {
                    privilegedDataPermission.Id = $"{ScimConstants.SCHEMAS.PrivilegedDataPermission}:" + Convert.ToString(dr["Id"]);

                    privilegedDataPermission.PrivilegedData.Display = Convert.ToString(dr["privilegedData.Display"]);
                    privilegedDataPermission.PrivilegedData.Ref = new Uri(CreateRefField(Convert.ToString(dr["privilegedData.ref"]), "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData"));
                    privilegedDataPermission.PrivilegedData.Value = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(dr["privilegedData.Value"]);

                    // User and group parts are filled only when their value column is non-empty. A
                    // left-joined null becomes an empty string through Convert.ToString, so a
                    // group-only permission gets no user part.
                    if (!string.IsNullOrEmpty(Convert.ToString(dr["user.Value"])))
                    {
                        privilegedDataPermission.User.Display = Convert.ToString(dr["user.Display"]);
                        privilegedDataPermission.User.Ref = new Uri(CreateRefField(Convert.ToString(dr["user.ref"]), $"{ScimConstants.SCHEMAS.EnterpriseUser}"));
                        privilegedDataPermission.User.Value = $"{ScimConstants.SCHEMAS.EnterpriseUser}:" + Convert.ToString(dr["user.Value"]);
                        privilegedDataPermission.Rights = new string[] { Convert.ToString(dr["user.rights"]) };
                    }
                    // If a row carried both a user and a group, the group's rights would replace
                    // the user's, since Rights is assigned again.
                    if (!string.IsNullOrEmpty(Convert.ToString(dr["group.Value"])))
                    {
                        privilegedDataPermission.Group.Display = Convert.ToString(dr["group.Display"]);
                        privilegedDataPermission.Group.Ref = new Uri(CreateRefField(Convert.ToString(dr["group.ref"]), $"{ScimConstants.SCHEMAS.Group}"));
                        privilegedDataPermission.Group.Value = $"{ScimConstants.SCHEMAS.Group}:" + Convert.ToString(dr["group.Value"]);
                        privilegedDataPermission.Rights = new string[] { Convert.ToString(dr["group.rights"]) };
                    }
                    privilegedDataPermission.Meta.ResourceType = Convert.ToString(dr["Meta.resourceType"]);
                    // SpecifyKind only labels the parsed time as UTC; it does not shift it.
                    privilegedDataPermission.Meta.Created = DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.created"]), DateTimeKind.Utc);
                    privilegedDataPermission.Meta.LastModified = DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.lastModified"]), DateTimeKind.Utc);
                    privilegedDataPermission.Meta.Location = new Uri(CreateRefField(Convert.ToString(dr["Meta.location"]), $"{ScimConstants.SCHEMAS.PrivilegedDataPermission}"));
                    privilegedDataPermission.Meta.Version = Convert.ToString(dr["Meta.version"]);

                    PrivilegedDataPermissions.Add(privilegedDataPermission);
                }
            }
            return PrivilegedDataPermissions;
        }
        /// <summary>
        /// Builds the list of fields to keep: the full list by default, or the lowercased requested
        /// attributes, minus any excluded attributes. SerializeToMinimalJson then trims the parsed
        /// JSON to those names.
        /// </summary>
        [NonAction]
        public JToken IncludeAndExcludeFields(string data, ScimQueryOptions options)
        {
            // toke and minialize ojbect 
            // apply for mutliple objects 
            string[] fullList = { "id", "schemas", "meta.resourcetype", "meta.created", "meta.lastmodified", "meta.location", "meta.version", "privilegeddata.value", "privilegeddata.$ref", "privilegeddata.display", "user.value", "user.$ref", "user.display", "group.value", "group.$ref", "group.display", "rights" };
            List<string> list = new List<string>(fullList);
            // Requested attributes replace the default list rather than adding to it. Exclusions
            // are removed afterwards, so they win: attributes id,rights with rights excluded
            // leaves only id.
            if (options.Attributes.Count > 0)
            {
                list = options.Attributes.ConvertAll(d => d.ToLower());
            }
            if (options.ExcludedAttributes.Count > 0)
            {
                foreach (var item in options.ExcludedAttributes)
                {
                    list.Remove(item.ToLower());
                }
            }
            // transform param for jtoken 
            List<string> result = new List<string>();
            foreach (var field in list)
            {
                // Sub-attribute paths are cut to their leaf names: "meta.created" gives "created"
                // and "user.$ref" gives "$ref". The parent prefix is dropped, so "user.display"
                // and "group.display" both become "display".
                if (field.Contains("meta.") || field.Contains("privilegeddata.") || field.Contains("user.") || field.Contains("group."))
                {
                    result.Add(field.Split(new string[] { "meta.", "privilegeddata.", "user.", "group." }, StringSplitOptions.None)[1]);
                }
                else
                {
                    result.Add(field);
                }
            }
            return JsonHelper.SerializeToMinimalJson(JToken.Parse(data), result);
        }


        /// <summary>
        /// Creates a permission in Secret Server. A null body gives an invalid-schema error.
        /// Otherwise the body is checked and its ids resolved by Mandatory, and the first rights
        /// entry is mapped to a role name by SetPermission. A success is rebuilt from the Secret
        /// Server reply with status 201, and any other reply becomes a Secret Server error.
        /// </summary>
        [AcceptVerbs("POST")]
        public async Task<IActionResult> Post([FromBody] PrivilegedDataPermission permission)
        {
            HttpResponseMessage secretServerResponse;

            if (permission != null)
            {
                //check mandatory 
                var mandatoryResult = await Mandatory(permission);
                if (mandatoryResult is IActionResult)
                {
                    return (IActionResult)mandatoryResult;
                }
                else
                {
                    permission = (PrivilegedDataPermission)mandatoryResult;
                }
                // Only Rights[0] is sent; further entries are ignored.
                var rights = await SetPermission(privilegedDataPermissions, $"privilegeddata permission", permission.Rights[0]);

                //Set Body
                var body = new Dictionary<string, string>();
                // These ids are the UniqueResource ids that Mandatory wrote back, not the SCIM
                // values the client sent.
                body.Add("secretId", permission.PrivilegedData?.Value);
                body.Add("groupId", permission.Group?.Value);
                body.Add("userId", permission.User?.Value);
                body.Add("secretAccessRoleName", rights);
                body.Add("userName", permission.User?.Name);

                //Process Request to SS
                secretServerResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateSecretPermission)), body, await SSBaseUrl(), await PlatformBaseUrl());
                //Successful
                if (secretServerResponse.IsSuccessStatusCode)
                {
                    //Transform Response
                    var responseContent = JsonConvert.DeserializeObject<SecretServerSecretPermission>(await secretServerResponse.Content.ReadAsStringAsync());
                    var privilegedDataPermission = new PrivilegedDataPermission();
                    privilegedDataPermission.Id = $"{ScimConstants.SCHEMAS.PrivilegedDataPermission}:" + Convert.ToString(responseContent.id);
                    privilegedDataPermission.PrivilegedData.Value = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(responseContent.SecretId);
                    privilegedDataPermission.Group.Value = responseContent.groupId == null ? null : $"{ScimConstants.SCHEMAS.Group}:" + Convert.ToString(responseContent.groupId);
                    privilegedDataPermission.Group.Display = Convert.ToString(responseContent.groupName);
                    privilegedDataPermission.User.Value = responseContent.userId == null ? null : $"{ScimConstants.SCHEMAS.EnterpriseUser}:" + Convert.ToString(responseContent.userId);
                    privilegedDataPermission.User.Display = Convert.ToString(responseContent.userName);
                    privilegedDataPermission.Rights = new string[] { responseContent.secretAccessRoleName };
                    // Created and LastModified are the current UTC time passed through
                    // DateTimeUtils.RemoveSeconds, not timestamps from Secret Server.
                    privilegedDataPermission.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
                    privilegedDataPermission.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
                    privilegedDataPermission.Meta.Location = new Uri(SCIMBaseUrl + "v2/PrivilegedDataPermissions/" + privilegedDataPermission.Id);
                    //Retrun with custom status code
                    return await Task.FromResult(new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(privilegedDataPermission))) { StatusCode = (int)HttpStatusCode.Created });
                }
                return await SSErrorResponse(secretServerResponse);
            }
            // missing request body 
            return await InvalidSchema();
        }

        /// <summary>
        /// Replaces a permission: it runs the same validation and role mapping as Post, checks an
        /// optional body id against the route, then sends a PUT to the permission URL with the
        /// route id appended. A success returns 200 with the rebuilt permission.
        /// </summary>
        [AcceptVerbs("PUT", "OPTIONS"), Route("{permissionId}")]
        public async Task<IActionResult> Put(string permissionId, [FromBody] PrivilegedDataPermission permission)
        {
            HttpResponseMessage secretServerResponse;

            if (permission != null)
            {
                //check mandatory 
                var mandatoryResult = await Mandatory(permission);
                if (mandatoryResult is IActionResult)
                {
                    return (IActionResult)mandatoryResult;
                }
                else
                {
                    permission = (PrivilegedDataPermission)mandatoryResult;
                }
                var rights = await SetPermission(privilegedDataPermissions, $"privilegeddata permission", permission.Rights[0]);

                //Check Id is valid 
                var obj = UniqueResource.GetInstance(permission.Id);
                // When the body carries an id, it must resolve through UniqueResource to a
                // privilegeddatapermissions resource whose Id equals the route id; a missing
                // resource, another type or a different id gives not found. An empty body id skips
                // this check. It runs after Mandatory and SetPermission, so their errors come
                // first.
                if (!string.IsNullOrEmpty(permission.Id) && (obj is null || obj?.ResourceType != "privilegeddatapermissions" || obj.Id != permissionId))
                {
                    return await ResourceNotFound(permission.Id, "");
                }

                //Set Body
                var body = new Dictionary<string, string>();
                body.Add("id", permissionId);
                body.Add("secretId", permission.PrivilegedData?.Value);
                body.Add("groupId", permission.Group?.Value);
                body.Add("userId", permission.User?.Value);
                body.Add("secretAccessRoleName", rights);
                body.Add("userName", permission.User?.Name);

                //Process Request to SS
                secretServerResponse = await _httpClientHelper.PutURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateSecretPermission) + permissionId), body, await SSBaseUrl(), await PlatformBaseUrl());
                //Successful
                if (secretServerResponse.IsSuccessStatusCode)
                {
                    //Transform Response
                    var responseContent = JsonConvert.DeserializeObject<SecretServerSecretPermission>(await secretServerResponse.Content.ReadAsStringAsync());
                    var privilegedDataPermission = new PrivilegedDataPermission();
                    privilegedDataPermission.Id = $"{ScimConstants.SCHEMAS.PrivilegedDataPermission}:" + Convert.ToString(responseContent.id);
                    privilegedDataPermission.PrivilegedData.Value = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(responseContent.SecretId);
                    privilegedDataPermission.Group.Value = responseContent.groupId == null ? null : $"{ScimConstants.SCHEMAS.Group}:" + Convert.ToString(responseContent.groupId);
                    privilegedDataPermission.Group.Display = Convert.ToString(responseContent.groupName);
                    privilegedDataPermission.User.Value = responseContent.userId == null ? null : $"{ScimConstants.SCHEMAS.EnterpriseUser}:" + Convert.ToString(responseContent.userId);
                    privilegedDataPermission.User.Display = Convert.ToString(responseContent.userName);
                    privilegedDataPermission.Rights = new string[] { responseContent.secretAccessRoleName };
                    privilegedDataPermission.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
                    privilegedDataPermission.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
                    privilegedDataPermission.Meta.Location = new Uri(SCIMBaseUrl + "v2/PrivilegedDataPermissions/" + privilegedDataPermission.Id);
                    return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(privilegedDataPermission))));
                }
                return await SSErrorResponse(secretServerResponse);
            }
            // missing request body 
            return await InvalidSchema();
        }

        /// <summary>
        /// Runs only when CheckPatchError returns null or an Ok result; any other result is
        /// returned as is. It fetches the current permission, applies the operations to that copy,
        /// and sends a single PUT of the whole object once the last operation is reached.
        /// </summary>
        [Route("{permissionId}"), HttpPatch]
        public async Task<IActionResult> Patch(string permissionId, [FromBody] PatchRequest patchRequest)
        {
            var checkError = await CheckPatchError(patchRequest);

            if (checkError is OkObjectResult || checkError is null)
            {
                // The fetched object is what PutJSONURI later sends back, so fields that no
                // operation changes keep the values read here.
                HttpResponseMessage secretServerResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecretPermission + permissionId), await SSBaseUrl(), await PlatformBaseUrl());
                if (secretServerResponse.IsSuccessStatusCode)
                {
                    SecretServerSecretPermission privilegedDataPermission = JsonConvert.DeserializeObject<SecretServerSecretPermission>(await secretServerResponse.Content.ReadAsStringAsync());

                    foreach (var operation in patchRequest.Operations)
                    {

                        string field = await FindField(operation.Path);

                        // A null or empty field is compared below as it is, without lowercasing.
                        field = string.IsNullOrEmpty(field) ? field : field.ToLower();
                        var operationType = operation.OperationType.ToLower();

                        //id 
                        if (field == "id")
                        {
                            return await Mutability("id");
                        }
                        else if (operationType == "add" || operationType == "replace")
                        {
                            //rights 
                            if (field == "rights")
                            {
                                var rights = await SetPermission(privilegedDataPermissions, $"privilegeddata permission", operation.Value);
                                privilegedDataPermission.secretAccessRoleName = rights;
                            }
                            else
                            {
                                return await Mutability(field);
                            }
                            // The update goes out only after the last operation, so several rights
                            // operations produce one PUT carrying the value of the last one.
                            if (operation != patchRequest.Operations.Last())
                                continue;
                            var body = JsonConvert.SerializeObject(privilegedDataPermission);
                            //3. update

                            secretServerResponse = await _httpClientHelper.PutJSONURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecretPermission + permissionId), body, await SSBaseUrl(), await PlatformBaseUrl());

                            if (secretServerResponse.IsSuccessStatusCode)
                            {
                                //Transform Response
                                var responseContent = JsonConvert.DeserializeObject<SecretServerSecretPermission>(await secretServerResponse.Content.ReadAsStringAsync());
                                // The response is built from the patched local copy. Its times are
                                // the current UTC time passed through RemoveSeconds.
                                var permission = new PrivilegedDataPermission();
                                permission.Id = $"{ScimConstants.SCHEMAS.PrivilegedDataPermission}:" + Convert.ToString(privilegedDataPermission.id);
                                permission.PrivilegedData.Value = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(privilegedDataPermission.SecretId);
                                permission.Group.Value = privilegedDataPermission.groupId == null ? null : $"{ScimConstants.SCHEMAS.Group}:" + Convert.ToString(privilegedDataPermission.groupId);
                                permission.Group.Display = Convert.ToString(privilegedDataPermission.groupName);
                                permission.User.Value = privilegedDataPermission.userId == null ? null : $"{ScimConstants.SCHEMAS.EnterpriseUser}:" + Convert.ToString(privilegedDataPermission.userId);
                                permission.User.Display = Convert.ToString(privilegedDataPermission.userName);
                                permission.Rights = new string[] { privilegedDataPermission.secretAccessRoleName };
                                permission.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
                                permission.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(DateTime.UtcNow), DateTimeKind.Utc);
                                permission.Meta.Location = new Uri(SCIMBaseUrl + "v2/PrivilegedDataPermissions/" + permission.Id);
                                return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(permission))));
                            }
                            else
                            {
                                return await SSErrorResponse(secretServerResponse);
                            }
                        }
                        else if (operationType == "remove")
                        {
                            // Remove is refused for every field, including rights.
                            return await Mutability(field);

                        }
                    }
                }
                // When fetching the current permission fails, that response is turned into an
                // error here.
                return await SSErrorResponse(secretServerResponse);
            }
            else
            {
                return checkError;
            }
        }

        /// <summary>
        /// Deletes by route id and returns 204 No Content on success; any other reply becomes a
        /// Secret Server error.
        /// </summary>
        [Route("{permissionId}"), HttpDelete]
        public async Task<IActionResult> Delete(string permissionId)
        {
            var secretServerResponse = await _httpClientHelper.DeleteURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateSecretPermission + permissionId), await SSBaseUrl(), await PlatformBaseUrl());
            if (secretServerResponse.IsSuccessStatusCode)
            {
                return new NoContentResult();
            }
            return await SSErrorResponse(secretServerResponse);
        }

        /// <summary>
        /// Returns either an IActionResult for the first check that fails, or the same permission
        /// with its secret, group and user values replaced by resolved UniqueResource Ids. The
        /// checks run in order: privileged data value, at least one of group or user, Rights
        /// present, then resolution through IsGroupEnabled, IsUserEnabled and
        /// IsPrivilegedDataEnabled.
        /// </summary>
        [NonAction]
        public async Task<object> Mandatory(PrivilegedDataPermission permission)
        {
            //check required 
            if (string.IsNullOrEmpty(permission.PrivilegedData.Value))
            {
                return await AttributeRequired("PrivilegedData");
            }
            if (string.IsNullOrEmpty(permission.Group.Value) && string.IsNullOrEmpty(permission.User.Value))
            {
                return await AttributeRequired("user or group");
            }
            // A missing Rights array gives an invalid-schema error rather than an
            // attribute-required error.
            if (permission.Rights == null)
            {
                return await InvalidSchema();
            }
            else
            {
                //Check Group as Member is Valid
                if (!string.IsNullOrEmpty(permission.Group.Value))
                {
                    var response = await IsGroupEnabled(permission.Group.Value);
                    if (response is IActionResult)
                    {
                        return response;
                    }
                    // The value is overwritten in place, so callers read the resolved id from the
                    // returned object.
                    permission.Group.Value = ((UniqueResource)response).Id;
                }
                //Check User as Member is Valid
                if (!string.IsNullOrEmpty(permission.User.Value))
                {
                    var response = await IsUserEnabled(permission.User.Value);
                    if (response is IActionResult)
                    {
                        return response;
                    }
                    permission.User.Value = ((UniqueResource)response).Id;
                }
                var result = await IsPrivilegedDataEnabled(permission.PrivilegedData.Value);
                if (result is IActionResult)
                {
                    return result;
                }
                permission.PrivilegedData.Value = ((UniqueResource)result).Id;
                return permission;
            }
        }
    }
}
