/*
 * Serves SCIM reads of privileged data (Secret Server secrets) by running a Secret Server report
 * of all secrets, shaping the rows into a two-table DataSet, and passing that to
 * InsertDataIntoSqliteTable. The rows are then queried in SQLite with the SCIM filter, sort and
 * paging options. Query runs the steps in a fixed order: CreateSQLiteTable opens the shared
 * sqlite_conn connection, AddJSONToDataTable fetches the data, FilterDataFromSQLite selects one
 * page plus a total, and ConvertDataSetTOListObject and IncludeAndExcludeFields build the
 * resources. Query's finally block closes that connection. Get by id reuses Query with an "id eq"
 * filter, then asks Secret Server for the secret itself so that disabled secrets come back as not
 * found. GetStub and GetUnencryptedFields call Secret Server directly and never touch SQLite.
 */
namespace SCIM.Controllers
{
  using Microsoft.AspNetCore.Authorization;
  using Microsoft.AspNetCore.Mvc;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using SCIM.Extensions;
  using SCIM.Helpers;
  using SCIM.Models.PrivilegedData;
  using SCIM.Querying;
  using SecretServer.Model;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.SQLite;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Http;
  using System.Text;
  using System.Threading.Tasks;

  /// <summary>
  /// Privileged Data Controller for handling Privileged Data based requests from the provisioning agent.
  /// Secret has been mapped to privileged data.
  /// </summary>
  [Route("v2/PrivilegedData")]
  [Authorize(Roles = "Application")]
  [ServiceFilter(typeof(SSTokenFilter))]
  [Log]
  [ServiceFilter(typeof(UniqueResourceFilter))]
  public partial class PrivilegedDataController : BaseController
  {
    /// <summary>
    /// Used by GetStub to look up the Secret Server endpoint from configuration.
    /// </summary>
    private readonly ConfigManager _configManager;
    /// <summary>
    /// Carries every Secret Server call; each call also receives the Secret Server and platform
    /// base URLs.
    /// </summary>
    private readonly HTTPClientHelper _httpClientHelper;

    /// <summary>
    /// Constructor for Privileged Data Controller. Assigning the injected services.
    /// </summary>
    /// <param name="configManager">Object holding the instance of ConfigManager class</param>
    /// <param name="httpClientHelper">Object holding the instance of HTTPClientHelper class</param>
    /// <param name="ssManager">Object holding the instance of SecretServerManager class</param>
    public PrivilegedDataController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
    {
      _configManager = configManager;
      _httpClientHelper = httpClientHelper;
    }

    /// <summary>
    /// Get Privileged Data resource by id from the SQLite DB.
    /// Calls SS API to check the secret, returns not found when it is disabled and otherwise sends the resource as response.
    /// </summary> 
    /// <param name="privilegedDataId">Id of the privileged data resource which is required</param>
    /// <returns>IActionResult</returns>
    
    [Route("{privilegedDataId}")]
    [HttpGet]
    public async Task<IActionResult> Get(string privilegedDataId)
    {
      //Querying PrivilegedData from DB as per request.
      
      ScimQueryOptions options = new ScimQueryOptions();
      // Builds a raw SCIM filter with the id unquoted, e.g. "id eq 42", which Query later rewrites
      // into SQL through FormatStringSQLite.
      options.Filter = "id eq " + privilegedDataId;
      // Query fetches the full report and rebuilds the SQLite data on every call, so even a lookup
      // of one id pulls every secret first.
      var QueryResult = await Query(options);
      //Verifying if details are returned from the Querying Method.
      if (QueryResult is OkObjectResult)
      {
        //Getting resource details in the DB.
        ScimListResponse scimQueryResult = (ScimListResponse)(QueryResult as OkObjectResult).Value;
        // Only exactly one match goes on; zero or several matches fall through to the not-found
        // result at the end.
        if (scimQueryResult.Resources.Count() > 0 && scimQueryResult.Resources.Count() == 1)
        {
          dynamic obj = scimQueryResult.Resources.FirstOrDefault();

          // Resources holds the JToken from IncludeAndExcludeFields, so it is turned back into
          // text and deserialized into the model.
          SCIM.Models.PrivilegedData.PrivilegedData pd = JsonConvert.DeserializeObject<SCIM.Models.PrivilegedData.PrivilegedData>(Convert.ToString(obj));
          // Checks the secret on Secret Server using the route id as given, not the urn-prefixed
          // id held in the resource.
          var responseObj = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_SecretByIDUrl + privilegedDataId)), await SSBaseUrl(), await PlatformBaseUrl());                
          var content = responseObj.Content.ReadAsStringAsync().Result;
          // A successful status whose body mentions an access-approval denial is handled like a
          // failed call and goes to SSErrorResponse.
          if (responseObj.IsSuccessStatusCode && !content.Contains("API_SecretAccessApprovalDenied"))
          {
            // Only Active is read from this body; a body that deserializes to null counts as
            // active.
            SecretServerSecretModel response = JsonConvert.DeserializeObject<SecretServerSecretModel>(responseObj.Content.ReadAsStringAsync().Result);
            if (response != null && response.Active == false)
            {
              return await ResourceNotFound("urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + privilegedDataId, "Secret is disabled.");
            }
            // Returns the SQLite-derived resource, not the Secret Server body, with empty children
            // removed.
            return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(pd))));
          }
          else
          {
            return await SSErrorResponse(responseObj);
          }
        }
      }
      // Reached when Query returned anything other than OK, or when the match count was not
      // exactly one; in both cases an error from Query is replaced by a not-found result with an
      // empty detail.
      return await ResourceNotFound("urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + privilegedDataId, "");
    }

    /// <summary>
    /// Custom Get method for PrivilegedData (limited to query).
    /// </summary>
    /// <param name="options">Scim documented query parameters</param>
    /// <returns>IActionResult</returns>
    [AcceptVerbs("GET")]
    public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
    {
      // Query substitutes defaults when model binding yields no options object.
      return await Query(options);
    }

    /// <summary>
    /// Function to query PrivilegedData records.
    /// </summary>
    /// <param name="options">Filter options from query string.</param>
    /// <returns>IActionResult</returns>
    [NonAction]
    private async Task<IActionResult> Query(ScimQueryOptions options)
    {
      // ensure options are set
      sqlite_conn = null;
      // Defaults apply only to a null options object; a bound object with Count 0 is used as it
      // is.
      if (options == null)
      {
        options = new ScimQueryOptions { StartIndex = 1, Count = 10, Filter = string.Empty };
      }
      // Keeps the caller's filter text for the error message, because options.Filter is
      // overwritten with SQL further down.
      string filterOption = options.Filter;
      DataSet dataRetrived;
      dynamic resources;
      try
      {
        // Issues plain create table statements, so the database behind GetConnectionString must
        // not already hold these tables; if it does, the exception lands in one of the outer catch
        // blocks.
        CreateSQLiteTable();
        // Returns a DataSet on success or an IActionResult describing a Secret Server failure, so
        // the result is type-tested.
        dynamic ds = await AddJSONToDataTable();
        if (ds is DataSet)
        {
          DataSet _ds = ds as DataSet;
          InsertDataIntoSqliteTable(_ds);  
        }
        else
        {
          // Hands the Secret Server error straight back; the finally block still closes the
          // connection.
          return ds;
        }
        try
        {
          ScimFilter scimFilter = new ScimFilter();
          // The filter is lowercased before translation; the NOCASE collation on the text columns
          // keeps comparisons on those columns case-insensitive.
          options.Filter = scimFilter.FormatStringSQLite(options.Filter?.ToLower()).ToString();          
          options.SortBy = scimFilter.ChangeDateColumn(options.SortBy?.ToLower());
          // Any exception from translation, querying or conversion in this block, including a
          // location that cannot form a Uri, is reported as a badly formed filter together with
          // the original filter text.
          dataRetrived = FilterDataFromSQLite(options);
          resources = IncludeAndExcludeFields(JsonConvert.SerializeObject(ConvertDataSetTOListObject(dataRetrived.Tables["Records"])), options);
        }
        catch (Exception ex)
        {
          return await FilterNotInProperFormat(filterOption, (ex.InnerException == null ? ex.Message : ex.InnerException.Message));
        }
      }
      catch (InvalidOperationException ex)
      {
        // Only an InvalidOperationException thrown outside the inner block maps to the SQLite
        // error response; every other exception becomes the generic Secret Server report error.
        return await SQLiteErrorResponse(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
      }
      catch (Exception ex)
      {
        return await SSUnKnownReportError(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
      }
      finally
      {
        // sqlite_conn stays null if opening failed before the assignment, so both the null check
        // and the open-state check are needed.
        if ((sqlite_conn != null) && (sqlite_conn.State == System.Data.ConnectionState.Open))
        {
          sqlite_conn.Close();
        }
      }
      
      ScimListResponse response = new ScimListResponse();
      // Total counts distinct ids across the whole filtered set before paging; e.g. 25 matches
      // with StartIndex 11 and Count 10 give TotalResults 25 and ten resources.
      response.TotalResults = Convert.ToInt32(dataRetrived.Tables["TotalRecords"].Select().FirstOrDefault()["Total"]);
      // A StartIndex of 0 or less is reported as 1.
      response.StartIndex = options.StartIndex > 0 ? options.StartIndex : 1;
      // Echoes the requested Count rather than the number of resources actually returned.
      response.ItemsPerPage = options.Count;
      // send back the results
      response.Resources = resources;
      return new OkObjectResult(response);
    }

    /// <summary>
    /// Function returns from Schema of Privileged Data Table. 
    /// </summary>
    /// <returns>DataSet</returns>
    [NonAction]
    public DataSet CreateDataSet()
    {
      // Shapes the report output as a PrivilegedData table keyed on Id and a Meta table linked to
      // it by PrivilegedDataId.
      DataSet _dataSet = new DataSet();
      var PrivilegedDataTable = new DataTable();
      var Metatable = new DataTable();
      //First we need to create a Datatable for PrivilegedData
      PrivilegedDataTable.TableName = "PrivilegedData";
      Metatable.TableName = "Meta";

      //Create columns for PrivilegedData table
      var Id = PrivilegedDataTable.Columns.Add("Id", typeof(string));
      // With Id as the primary key, a report that repeats a secret id makes Rows.Add throw a
      // constraint exception in AddJSONToDataTable.
      PrivilegedDataTable.PrimaryKey = new DataColumn[] { Id };
      PrivilegedDataTable.Columns.Add("name", typeof(string));
      PrivilegedDataTable.Columns.Add("displayName", typeof(string));
      PrivilegedDataTable.Columns.Add("schemas", typeof(string));
      PrivilegedDataTable.Columns.Add("description", typeof(string));
      PrivilegedDataTable.Columns.Add("type", typeof(string));

      _dataSet.Tables.Add(PrivilegedDataTable);

      //Create columns for Meta table
      Metatable.Columns.Add("PrivilegedDataId", typeof(string));
      Metatable.Columns.Add("ResourceType", typeof(string));
      // Dates are held as DateTime here, but the SQLite Meta table stores them as TEXT.
      Metatable.Columns.Add("Created", typeof(DateTime));
      Metatable.Columns.Add("LastModified", typeof(DateTime));
      Metatable.Columns.Add("location", typeof(string));
      Metatable.Columns.Add("Version", typeof(string));
      // The epoch columns hold seconds computed in AddJSONToDataTable; FilterDataFromSQLite does
      // not select them into the temporary table.
      Metatable.Columns.Add("epochcreated", typeof(long));
      Metatable.Columns.Add("epochlastModified", typeof(long));

      _dataSet.Tables.Add(Metatable);

      //Next we need to make sure that the Datatables should be related to each other so creating relationship between them
      DataRelation relationships = new DataRelation("_relMeta", _dataSet.Tables["PrivilegedData"].Columns["Id"], _dataSet.Tables["Meta"].Columns["PrivilegedDataId"]);
      _dataSet.Relations.Add(relationships);
      return _dataSet;
    }

    /// <summary>
    /// Function holds logic for interacting with the API for fetching the Privileged Data from the PAM.
    /// This function also serialized the enhanced data recevied from the API/s to modelled object.
    /// Object is then stored in the dataset.
    /// </summary>
    [NonAction]
    public async Task<object> AddJSONToDataTable()
    {
      HttpResponseMessage reportResponse = null;
      // Creates or looks up the all-secrets report from the SQL file under the content root; the
      // result is either a report id or an IActionResult error.
      var reportId = await CreateReport(ScimConstants.SS_URL.SS_Report_All_Secrets, ScimConstants.SS_URL.SS_SecretCategoryID, System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_All_Secrets.sql")), ScimConstants.SS_URL.SS_Report_All_Secrets);
      if (reportId is IActionResult)
      {
        return reportId;
      }
      Dictionary<string, string> body = new Dictionary<string, string>();
      // Posting the report id to this endpoint runs the report and returns its rows.
      body.Add("id", Convert.ToString(reportId));

      reportResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserActivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());
      DataSet _dataSet = CreateDataSet();
      // Report columns are read by position, so their order depends on the SQL file: 1 is the id,
      // 2 the name (used for both name and displayName), 3 the type, 4 the creation time and 5 the
      // last modification time.
      if (reportResponse.IsSuccessStatusCode)
      {
        SecretServerReportUserActivity responseModelObject = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(await reportResponse.Content.ReadAsStringAsync());
        // An empty report gives an empty DataSet, which Query treats as success and filters down
        // to no resources.
        if (responseModelObject.rows.Count() > 0)
        {
          foreach (List<object> row in responseModelObject.rows)
          {
            DataRow privilegedDataRow = _dataSet.Tables["PrivilegedData"].NewRow();
            privilegedDataRow["Id"] = row[1];
            privilegedDataRow["name"] = row[2];
            privilegedDataRow["displayName"] = row[2];
            privilegedDataRow["schemas"] = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData";
            privilegedDataRow["description"] = string.Empty;
            privilegedDataRow["type"] = row[3];
            _dataSet.Tables["PrivilegedData"].Rows.Add(privilegedDataRow);
            DataRow metaDataRow = _dataSet.Tables["Meta"].NewRow();
            metaDataRow["PrivilegedDataId"] = row[1];
            metaDataRow["ResourceType"] = "PrivilegedData";
            metaDataRow["Created"] = Convert.ToDateTime(row[4]);
            // DataRow lookups by column name ignore case here, so "lastModified" and "Location"
            // resolve to the LastModified and location columns.
            metaDataRow["lastModified"] = Convert.ToDateTime(row[5]);
            metaDataRow["epochcreated"] = DateTimeUtils.ConvertDateTimetoUTCSecond(Convert.ToDateTime(row[4]));
            metaDataRow["epochlastModified"] = DateTimeUtils.ConvertDateTimetoUTCSecond(Convert.ToDateTime(row[5]));
            // For example, secret 42 gets SCIMBaseUrl followed by "v2/PrivilegedData/42".
            metaDataRow["Location"] = SCIMBaseUrl + "v2/PrivilegedData/" + row[1]?.ToString();
            _dataSet.Tables["Meta"].Rows.Add(metaDataRow);
          }
        }
      }
      else
      {
        // Logs the response body, or the status and method path when there is no content, always
        // with a BadRequest status; the caller only receives the generic report error.
        string message = reportResponse.Content != null ? await reportResponse.Content.ReadAsStringAsync() : $"{reportResponse.StatusCode.ToString()} Method: PrivilegedDataController => AddJSONToDataTable => ExecuteGetAllSecretsReport";
        await LogManager.Add(message, HttpStatusCode.BadRequest, null);
        return await SSUnKnownReportError();
      }      
      return _dataSet;
    }

    /// <summary>
    /// Creating the SQLite tables for PrivilegedData and Meta.
    /// </summary>
    [NonAction]
    private void CreateSQLiteTable()
    {
      // Both statements run in one command. NOCASE on the text columns makes filtering and
      // ordering case-insensitive; Meta dates are stored as TEXT.
      string query = "create table PrivilegedData" +
                        " (" +
                        "Id TEXT primary key," +
                        " name TEXT COLLATE NOCASE," +
                        "displayName TEXT COLLATE NOCASE," +
                        "schemas TEXT COLLATE NOCASE," +
                        " description TEXT COLLATE NOCASE," +
                        "type TEXT COLLATE NOCASE);" +
                        "create table Meta" +
                        "(" +
                        "PrivilegedDataId TEXT ," +
                        " resourceType  TEXT COLLATE NOCASE," +
                        " created  TEXT COLLATE NOCASE," +
                        " lastModified TEXT COLLATE NOCASE," +
                        " location TEXT COLLATE NOCASE," +
                        " version  TEXT COLLATE NOCASE," +
                        "epochcreated INTEGER ," +
                        "epochlastModified INTEGER," +
                        " FOREIGN KEY(PrivilegedDataId) REFERENCES PrivilegedData(Id));";

      // To create tables
      sqlite_conn = new SQLiteConnection(GetConnectionString());
      // The connection stays open in sqlite_conn so that the insert and filter steps use the same
      // database; closing it is left to Query.
      sqlite_conn.Open();
      SQLiteCommand sqlite_cmd = sqlite_conn.CreateCommand();
      sqlite_cmd.CommandText = query;
      sqlite_cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Function for Apply filter on PrivilegedData records.
    /// Here we have created "Records" table to store query result and "TotalRecords" for other functionality.
    /// </summary>
    /// <param name="options">Filter options from query string.</param>
    /// <returns>DataSet</returns>
    [NonAction]
    private DataSet FilterDataFromSQLite(ScimQueryOptions options)
    {
      // Records receives the page rows and TotalRecords the count that Query reads as "Total".
      DataSet _dataSet = new DataSet();
      _dataSet.Tables.Add("Records");
      _dataSet.Tables.Add("TotalRecords");

      StringBuilder sqlQuery = new StringBuilder();
      // Flattens the join into a temporary table and aliases the Meta columns with dotted names
      // such as "meta.created", so filters and sorts can refer to them; the left join keeps
      // secrets that have no Meta row.
      sqlQuery.Append("CREATE TABLE TempPrivilegedData AS " +
        " Select PrivilegedData.Id , PrivilegedData.name, PrivilegedData.displayName," +
        "PrivilegedData.schemas, PrivilegedData.description, PrivilegedData.type, " +
        "Meta.PrivilegedDataId as \"meta.privilegedDataId\", " +
        "Meta.resourceType as \"meta.resourceType\", " +
        "Meta.created as \"meta.created\", " +
        "Meta.lastModified as \"meta.lastModified\", " +
        "Meta.location as \"meta.location\", " +
        "Meta.version as \"meta.version\" from PrivilegedData " +
        " left join Meta on PrivilegedData.Id=Meta.PrivilegedDataId");
      if (!string.IsNullOrEmpty(options?.Filter))
      {
        // The filter is appended as SQL text exactly as FormatStringSQLite produced it.
        sqlQuery.Append(" where " + options.Filter + " ");
      }
      // A sort key is used only when it consists of word characters, dots and double quotes;
      // otherwise, or when no key is given, results are ordered by displayName ascending.
      if (!string.IsNullOrEmpty(options?.SortBy) && System.Text.RegularExpressions.Regex.IsMatch(options.SortBy, @"^[\w\.""]+$"))
      {
        sqlQuery.Append(" Order by " + options.SortBy);
        // The comparison is case-sensitive, so any SortOrder other than exactly "descending" sorts
        // ascending.
        if (options.SortOrder == "descending")
        {
          sqlQuery.Append(" DESC");
        }
        else
        {
          sqlQuery.Append(" ASC");
        }
      }
      else
      {
        sqlQuery.Append(" Order by displayName ASC ");
      }
      // Pages over distinct ids and joins back, so every row of an id stays on the same page; e.g.
      // StartIndex 11 and Count 10 give LIMIT 10 OFFSET 10, which is ids 11 to 20, and Count 0
      // returns no rows.
      sqlQuery.Append("; Select * from TempPrivilegedData T1 inner join (Select distinct Id from " +
        "TempPrivilegedData LIMIT " + (options.Count).ToString() + " OFFSET (" + (options.StartIndex).ToString() + "-1)) as T2 On T1.Id=T2.Id ");
      var da = new SQLiteDataAdapter(sqlQuery.ToString(), sqlite_conn);
      da.Fill(_dataSet.Tables["Records"]);
      // Runs after the page query because it drops the temporary table that both queries read.
      var total = new SQLiteDataAdapter("Select count( distinct Id) as Total from TempPrivilegedData; drop table TempPrivilegedData;", sqlite_conn);
      total.Fill(_dataSet.Tables["TotalRecords"]);

      return _dataSet;
    }

    /// <summary>
    /// COnverting DataSet record from the SQLite Table "Records" to List<PrivilegedData> object.
    /// </summary>
    /// <param name="dt">DataSet which has record.</param>
    [NonAction]
    private List<SCIM.Models.PrivilegedData.PrivilegedData> ConvertDataSetTOListObject(DataTable dt)
    {
      List<SCIM.Models.PrivilegedData.PrivilegedData> listresources = new List<SCIM.Models.PrivilegedData.PrivilegedData>();
      foreach (DataRow dr in dt.Rows)
      {
        SCIM.Models.PrivilegedData.PrivilegedData customObject = new SCIM.Models.PrivilegedData.PrivilegedData();
        // Keeps only the first row of each id; later rows with the same id are skipped.
        if (listresources.Where(x => x.Id == "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(dr["Id"])).Count() == 0)
        {
          // Resource ids are the schema URN followed by the plain secret id, e.g.
          // "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:42".
          customObject.Id = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(dr["Id"]);
          customObject.Name = Convert.ToString(dr["name"]);
          customObject.DisplayName = Convert.ToString(dr["displayName"]);
          customObject.Description = Convert.ToString(dr["description"]);
          customObject.Type = Convert.ToString(dr["type"]);
          customObject.Meta.ResourceType = Convert.ToString(dr["Meta.resourceType"]);
          // Missing dates stay null; other dates are labelled UTC without any conversion of their
          // value.
          customObject.Meta.Created = dr["Meta.created"] != DBNull.Value ? (DateTime?)DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.created"]), DateTimeKind.Utc) : null;
          customObject.Meta.LastModified = dr["Meta.lastModified"] != DBNull.Value ? (DateTime?)DateTime.SpecifyKind(Convert.ToDateTime(dr["Meta.lastModified"]), DateTimeKind.Utc) : null;
          // CreateRefField must yield an absolute URI, or the Uri constructor throws and Query
          // reports a filter error.
          customObject.Meta.Location = new Uri(CreateRefField(Convert.ToString(dr["Meta.location"]), "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData"));
          customObject.Meta.Version = Convert.ToString(dr["Meta.version"]);
          listresources.Add(customObject);
        }
      }
      return listresources;
    }

    /// <summary>
    /// Managing the response attributes.
    /// </summary>
    /// <param name="data">List record converted to string</param>
    /// <param name="options">ScimQueryOption which is provided in query string</param>
    [NonAction]
    public JToken IncludeAndExcludeFields(string data, ScimQueryOptions options)
    {
      // Without requested attributes every default field is returned; requested attributes replace
      // this list entirely and are lowercased.
      string[] defaultFields = { "id", "schemas", "name", "displayname", "description", "type", "meta.resourcetype", "meta.created", "meta.lastmodified", "meta.location", "meta.version" };
      var attributes = new List<string>(defaultFields);
      if (options.Attributes.Count > 0)
      {
        attributes = options.Attributes.ConvertAll(d => d.ToLower());
      }
      // Exclusions are removed from whichever list is in effect; excluding a name that is not in
      // the list has no effect.
      if (options.ExcludedAttributes.Count > 0)
      {
        foreach (var item in options.ExcludedAttributes)
        {
          attributes.Remove(item.ToLower());
        }
      }
      List<string> _atr = new List<string>();
      foreach (var item in attributes)
      {
        // Meta sub-attributes are reduced to their bare names, e.g. "meta.created" becomes
        // "created", before SerializeToMinimalJson applies the list.
        if (item.Contains("meta."))
        {
          _atr.Add(item.Split(new string[] { "meta." }, StringSplitOptions.None)[1]);
        }
        else
        {
          _atr.Add(item);
        }
      }
      JToken _jobj = JToken.Parse(data);
      return _jobj.SerializeToMinimalJson(_atr);
    }

    /// <summary>
    /// Get Stub Secret details for PrivilegedData.
    /// </summary>
    /// <param name="secretTemplateId">SecretTemplateId</param>
    /// <param name="folderId">folderId</param>
    /// <returns>IActionResult</returns>
    [AcceptVerbs("GET")]
    [Route("stub")]
    public async Task<dynamic> GetStub([FromQuery] string secretTemplateId, [FromQuery] string folderId)
    {
      // Looks up the Secret Server endpoint by host without its scheme and rebuilds the base URL
      // from ConfigManager.GetMethod() and the endpoint's BaseURI; with no endpoint found, only
      // the GetMethod() part remains.
      var ssEndpoint = await _configManager.SSEndpoint(ConfigManager.RemoveHttp(await SSBaseUrl()));
      string SSBaseurl = await ConfigManager.GetMethod() + ssEndpoint?.BaseURI;
      if (string.IsNullOrEmpty(secretTemplateId))
      {
        // secretTemplateId is required; folderId is optional and is appended only when present.
        return await AttributeRequired("secretTemplateId");
      }
      string url = SSBaseurl + ScimConstants.SS_URL.SS_SecretStub + "?secretTemplateId=" + secretTemplateId;
      if (!string.IsNullOrEmpty(folderId))
      {
        url = url + "&folderId=" + folderId;
      }
      var responseObj = await _httpClientHelper.GetURI(new Uri(url), SSBaseurl, await PlatformBaseUrl());
      if (!responseObj.IsSuccessStatusCode)
      {
        return await SSErrorResponse(responseObj);
      }
      // The dynamic return type lets this method return either an error IActionResult or the
      // deserialized stub model.
      return JsonConvert.DeserializeObject<SecretServerStubResponse>(await responseObj.Content.ReadAsStringAsync());
    }

        /// <summary>
        /// Fills a report SQL template with a secret id and a field slug, runs it through the
        /// report endpoint as previewSql, and turns the rows into PrivilegedDataExtension resources
        /// with their field items.
        /// </summary>
        [NonAction]
        private async Task<dynamic> GetUnencryptedFields(string privilegedDataId, string slugName)
        {
            Dictionary<string, string> body = new();
            // The id must parse as an integer; "0" is accepted and switches the method to
            // returning a list.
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
            // Substitution is plain text replacement; a null slug makes Replace remove the
            // placeholder text.
            sqlQuery = sqlQuery.Replace("@FieldSlugName", slugName);
            body.Add("previewSql", sqlQuery); 
            var result = await _httpClientHelper.PostURI(new Uri($"{await SSBaseUrl()}{ScimConstants.SS_URL.SS_ReportUserActivityUrl}"), body, await SSBaseUrl(), await PlatformBaseUrl());

            if (result.IsSuccessStatusCode)
            {
                var jsonResponse = await result.Content.ReadAsStringAsync();

                List<Models.PrivilegedData.PrivilegedDataExtension> privilegedDataList = new List<Models.PrivilegedData.PrivilegedDataExtension>();
                Models.PrivilegedData.PrivilegedDataExtension privilegedData = new Models.PrivilegedData.PrivilegedDataExtension();

                var secretResponse = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(jsonResponse);
                if (secretResponse.rows.Count > 0)
                {
                    // Rows are grouped by column 1, the secret id, so each group becomes one
                    // resource; columns 0 to 5 describe the secret and 6 to 17 describe one field.
                    var secretGroups = secretResponse.rows.Select(v => (dynamic)v).GroupBy(row => row[1]).Select(group => group).ToList();
                    foreach (var privilegeddataItem in secretGroups)
                    {
                        var firstRow = privilegeddataItem.FirstOrDefault();
                        privilegedData = new Models.PrivilegedData.PrivilegedDataExtension();
                        privilegedData.CustomPrivilegeddata.Items = new List<SecretServerStubResponse.Item>();
                        if (firstRow != null)
                        {
                            privilegedData.CustomPrivilegeddata.folderId = Convert.ToString(firstRow[0]);
                            privilegedData.Id = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + Convert.ToString(firstRow[1]);
                            privilegedData.Name = Convert.ToString(firstRow[2]);
                            privilegedData.DisplayName = Convert.ToString(firstRow[2]);
                            privilegedData.Description = string.Empty;
                            privilegedData.Type = Convert.ToString(firstRow[3]);
                            privilegedData.Meta.ResourceType = "PrivilegedData";
                            // Row values come from JSON, so missing dates arrive as null rather
                            // than DBNull.
                            privilegedData.Meta.Created = firstRow[4] != null ? DateTime.SpecifyKind(Convert.ToDateTime(firstRow[4]), DateTimeKind.Utc) : null;
                            privilegedData.Meta.LastModified = firstRow[5] != null ? DateTime.SpecifyKind(Convert.ToDateTime(firstRow[5]), DateTimeKind.Utc) : null;
                            privilegedData.Meta.Location = new System.Uri(SCIMBaseUrl + "v2/PrivilegedData" + "/" + Convert.ToString(firstRow[1]));
                            privilegedData.Meta.Version = "1";
                        }

                        foreach (var field in privilegeddataItem)
                        {
                            // A row with no field id (column 8) adds no item, so a secret without
                            // matching fields still yields a resource with an empty Items list.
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
                // SecretID 0 returns every resource; any other id returns the last one built,
                // which is the empty object created before the loop when the report returns no
                // rows.
                if (SecretID == 0)
                {
                    return privilegedDataList;
                }
                return privilegedData;
            }

            // A failed report call returns the Secret Server error response.
            return await SSErrorResponse(result);
        }
  }
}
