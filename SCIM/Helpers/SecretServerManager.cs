/*
 * Reads, creates, updates and deletes subscribers stored as secrets in a Secret Server instance,
 * and finds or creates folders there. Each method resolves an endpoint record, prepends the string
 * from ConfigManager.GetMethod() to its BaseURI and optional PlatformURL, and passes both to every
 * HTTPClientHelper call. Reads map the secret fields url, username, password and notes onto a
 * Subscriber. Writes build the field list from the Web Password template, then POST or PUT it.
 * Results are typed object, so callers must type-test for a Subscriber, a list, a folder id, null,
 * an SSErrorType or whatever ConfigManager.SSError returns.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using SCIM;
using SCIM.Controllers;
using SCIM.Models;
using SecretServer.Model;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace SCIM.Helpers
{
    /// <summary>
    /// Stateless apart from the injected services, so one instance can serve many requests; the
    /// memory cache is the only state shared beyond a call.
    /// </summary>
    public class SecretServerManager
    {
        /// <summary>
        /// Declared nullable but always set by the constructor, which is why the methods use the
        /// null-forgiving operator on it.
        /// </summary>
        private readonly HTTPClientHelper? _httpClientHelper;
        private readonly ConfigManager? _configManager;
        /// <summary>
        /// Written only by CreateUpdateSecret on a successful Put whose Notes carry a token, keyed
        /// by base URI, optional platform URL and secret id.
        /// </summary>
        private readonly IMemoryCache _memoryCache;

        public SecretServerManager(ConfigManager configManager, HTTPClientHelper httpClientHelper,IMemoryCache memoryCache)
        {
            _configManager = configManager;
            _httpClientHelper = httpClientHelper;
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// Returns SSErrorType.Secret_Server_Not_Configured when no endpoint matches baseUrl, the
        /// SSError result of the first failed request, or the list of mapped subscribers. A failure
        /// part way through discards the subscribers already collected.
        /// </summary>
        internal async Task<object?> GetSubscribers(string baseUrl)
        {
            //Fetch all subscribers from secret server based on folder ID

            var subscriberList = new List<Subscriber>();
            // A controller is created directly with the shared ConfigManager just to reuse its
            // endpoint lookup.
            var scEndpointCont = new SSEndpointController(_configManager!);


            var ssendpoint = await scEndpointCont.GetSSEndpoint(baseUrl);
            if (ssendpoint == null)
            {
                return SSErrorType.Secret_Server_Not_Configured;
            }

            var ssBaseUrl = await ConfigManager.GetMethod() + ssendpoint.BaseURI;


            var platformUrl = string.Empty;

            if (!string.IsNullOrEmpty(ssendpoint.PlatformURL))
            {
                platformUrl = await ConfigManager.GetMethod() + ssendpoint.PlatformURL;
            }

            // Runs before the FolderId test, so it happens even when no request follows.
            _httpClientHelper!.ResetSecretServerToken(ssendpoint.BaseURI, platformUrl,false);
            // A FolderId of 0 skips every request, and the method returns an empty list.
            if (ssendpoint.FolderId != 0)
            {
                // Lists the summary records of the folder; each record is then fetched on its own,
                // so a folder of n secrets costs n + 1 requests.
                var secretsResponse = await _httpClientHelper!.GetURI(new Uri(ssBaseUrl + string.Format(ScimConstants.SS_URL.SS_FolderSecretsByIDUrl, ssendpoint.FolderId)), ssBaseUrl, platformUrl);
                if (secretsResponse.IsSuccessStatusCode)
                {
                    var jsondata = await secretsResponse.Content.ReadAsStringAsync();
                    var secretSummaryList = JsonConvert.DeserializeObject<SecretServerSecretsSummaryRequestResponse>(jsondata);
                    foreach (var secret in secretSummaryList.Records)
                    {
                        // The secret the endpoint itself points at through SecretId is left out of
                        // the subscriber list.
                        if (secret.Id != ssendpoint.SecretId)
                        {
                            var secretResponse = await _httpClientHelper!.GetURI(new Uri(ssBaseUrl + ScimConstants.SS_URL.SS_CreateSecret + secret.Id), ssBaseUrl, platformUrl);
                            if (secretResponse.IsSuccessStatusCode)
                            {
                                var jsondataSecret = await secretResponse.Content.ReadAsStringAsync();
                                var secretdetail = JsonConvert.DeserializeObject<SecretServerSecretModel>(jsondataSecret);
                                var subscriber = new Subscriber();
                                subscriber.Id = secretdetail.Id;
                                subscriber.Name = secretdetail.Name;
                                // Field names are compared in lower case; fields with other names
                                // are ignored, and a repeated name overwrites the earlier value.
                                foreach (var field in secretdetail.FieldList)
                                {
                                    if (field.FieldName.ToLower() == "url")
                                    {
                                        subscriber.BaseURI = field.ItemValue;
                                    }
                                    else if (field.FieldName.ToLower() == "username")
                                    {
                                        subscriber.UserName = field.ItemValue;
                                    }
                                    else if (field.FieldName.ToLower() == "password")
                                    {
                                        subscriber.Password = field.ItemValue;
                                    }
                                    else if (field.FieldName.ToLower() == "notes" && !String.IsNullOrEmpty(field.ItemValue))
                                    {
                                        // Notes are stored as JSON text in the notes field and
                                        // parsed only when that field is not empty; invalid JSON
                                        // throws rather than returning an error value.
                                        Notes notes = JsonConvert.DeserializeObject<Notes>(field.ItemValue);
                                        subscriber.Notes = notes;
                                    }
                                }
                                // Every subscriber read here gets the Application role, whatever
                                // the secret holds.
                                subscriber.Role = Convert.ToString(Roles.Application);
                                subscriberList.Add(subscriber);

                            }
                            else
                            {
                                //Error Capture Log
                                var jsonError = "";
                                // The log text is the response body when there is content,
                                // otherwise a message built from the status code and the request
                                // path.
                                if (secretResponse.Content != null)
                                {
                                    jsonError = await secretResponse.Content.ReadAsStringAsync();
                                }
                                else
                                {
                                    jsonError = secretResponse.StatusCode.ToString() + " Method: ConfigManager => GetSubscribers => GetSecretbyId => " + baseUrl + ScimConstants.SS_URL.SS_CreateSecret + secret.Id;

                                }
                                // Logged with BadRequest whatever the real status was; the actual
                                // status travels back through SSError.
                                await LogManager.Add(jsonError, System.Net.HttpStatusCode.BadRequest);
                                // The first failing secret ends the whole listing.
                                return await ConfigManager.SSError(secretResponse);
                            }
                        }
                    }
                }
                else
                {
                    //Error Capture Log
                    var jsonError = "";
                    if (secretsResponse.Content != null)
                    {
                        jsonError = await secretsResponse.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        jsonError = secretsResponse.StatusCode.ToString() + " Method: ConfigManager => GetSubscribers => GetFolderbyId => " + baseUrl + string.Format(ScimConstants.SS_URL.SS_FolderSecretsByIDUrl, ssendpoint.FolderId);

                    }
                    await LogManager.Add(jsonError, System.Net.HttpStatusCode.BadRequest);
                    // A failed folder listing returns the error before any secret is read.
                    return await ConfigManager.SSError(secretsResponse);
                }

            }
            return subscriberList;
        }
        /// <summary>
        /// Returns true only when the endpoint is found and the delete succeeds; a missing endpoint
        /// and a failed delete both give false with no error detail.
        /// </summary>
        internal async Task<bool> RemoveSubscriber(string id, string serverUrl)
        {
            var ssEndpoint = await _configManager.SSEndpoint(serverUrl);
            var platformUrl = string.Empty;


            if (!string.IsNullOrEmpty(ssEndpoint?.PlatformURL))
            {
                platformUrl = await ConfigManager.GetMethod() + ssEndpoint.PlatformURL;
            }

            if (ssEndpoint != null)
            {
                // The delete URL is built from the endpoint's BaseURI, while the second argument
                // is GetMethod() plus the serverUrl used for the lookup.
                var response = await _httpClientHelper.DeleteURI(
                    new Uri((await ConfigManager.GetMethod()) + ssEndpoint.BaseURI + ScimConstants.SS_URL.SS_SecretByIDUrl + id),
                    (await ConfigManager.GetMethod()) + serverUrl,
                    platformUrl
                );
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Shared body of add and update. It checks the folder for a secret with the same name,
        /// builds fields from the Web Password template, then POSTs for "Post" and fetches then
        /// PUTs for any other requestType. Returns the subscriber with its secret id on success,
        /// null on a name conflict, or an error value.
        /// </summary>
        public async Task<object?> CreateUpdateSecret(SSEndpoint endpoint, Subscriber subscriber, int secretId, string requestType, string requestSecretType)
        {

            var baseURI = (await ConfigManager.GetMethod()) + endpoint?.BaseURI;

            var platformUrl = string.Empty;

            if (!string.IsNullOrEmpty(endpoint?.PlatformURL))
            {
                platformUrl = (await ConfigManager.GetMethod()) + endpoint.PlatformURL;
            }


            //check if subscriber name already exists 
            var secretCheckResult = await CheckExistsSecret(baseURI, endpoint?.FolderId, subscriber.Name,platformUrl);
            // An error from the lookup is passed straight back, so no write is attempted.
            if (secretCheckResult is SSErrorType)
            {
                return secretCheckResult;
            }
            if (secretCheckResult is SecretList)
            {
                // For the SCIM secret type an existing match is reused rather than written: its id
                // goes onto the subscriber and its SiteId onto the endpoint.
                if (requestSecretType == ScimConstants.SS_URL.SS_SCIM_Secret_Name)
                {
                    subscriber.Id = Convert.ToInt32(((SecretList)secretCheckResult).Id);
                    endpoint.SiteId = ((SecretList)secretCheckResult).SiteId;
                    return subscriber;
                }

                // Example: a Put for secretId 42 that finds "App" with id 42 goes on, since it is
                // the same secret; a match with id 17 returns null. A Post returns null for any
                // match.
                if (requestType == "Put")
                {
                    if (((SecretList)secretCheckResult).Name == subscriber.Name && ((SecretList)secretCheckResult).Id != secretId)
                    {
                        return null;
                    }
                }
                else if (((SecretList)secretCheckResult).Name == subscriber.Name)
                {
                    return null;
                }
            }
            // The template is read on each call so the field ids sent match the server's template.
            var secretTemplateResponse = await _httpClientHelper!.GetURI(new Uri(baseURI + ScimConstants.SS_URL.SS_SecretFieldsByIDUrl + ScimConstants.SS_URL.SS_WebPasswordSecretTemplateID), baseURI, platformUrl);
            if (!secretTemplateResponse.IsSuccessStatusCode)
            {
                return await ConfigManager.SSError(secretTemplateResponse);
            }

            var secretTemplateResponseData = await secretTemplateResponse.Content.ReadAsStringAsync();
            var secretTemplateFields = JsonConvert.DeserializeObject<SecretServerTemplateSummaryRequestResponse>(secretTemplateResponseData);
            var secretFieldList = new List<SecretServerSecretField>();
            // Every template field is sent; those other than url, username, password and notes go
            // with a null value.
            foreach (var secretTemplateField in secretTemplateFields.Fields)
            {
                var secretField = new SecretServerSecretField();
               

                if (secretTemplateField.Name.ToLower() == "url")
                {
                    secretField.FieldId = secretTemplateField.SecretTemplateFieldId;
                    secretField.ItemValue = Convert.ToString(subscriber.BaseURI);
                    secretField.FieldName = secretTemplateField.Name;
                }
                else if (secretTemplateField.Name.ToLower() == "username")
                {
                    secretField.FieldId = secretTemplateField.SecretTemplateFieldId;
                    secretField.ItemValue = subscriber.UserName;
                    secretField.FieldName = secretTemplateField.Name;
                }
                else if (secretTemplateField.Name.ToLower() == "password")
                {
                    secretField.FieldId = secretTemplateField.SecretTemplateFieldId;
                    secretField.ItemValue = subscriber.Password;
                    secretField.FieldName = secretTemplateField.Name;
                }
                else if (secretTemplateField.Name.ToLower() == "notes")
                {
                    secretField.FieldId = secretTemplateField.SecretTemplateFieldId;
                    // Notes are serialized to JSON, so null Notes is stored as the text "null".
                    secretField.ItemValue = JsonConvert.SerializeObject(subscriber.Notes);
                    secretField.FieldName = secretTemplateField.Name;
                }
                else
                {
                    secretField.FieldId = secretTemplateField.SecretTemplateFieldId;
                    secretField.ItemValue = null;
                    secretField.FieldName = secretTemplateField.Name;
                }
                secretFieldList.Add(secretField);
            }

            // Used as-is only for a Post; SiteId becomes 1 when the endpoint or its SiteId is
            // null.
            var secretServerSecretModel = new SecretServerSecretModel
            {
                FolderId = endpoint?.FolderId,
                FieldList = secretFieldList,
                Id = secretId,
                Name = subscriber.Name,
                SecretTemplateId = Convert.ToInt32(ScimConstants.SS_URL.SS_WebPasswordSecretTemplateID),
                SiteId = endpoint?.SiteId ?? 1,
                SecretPolicyId = -1,
                Active = true,
                PasswordTypeWebScriptId = -1,
                EnableInheritPermissions = true

            };

            var postString = JsonConvert.SerializeObject(secretServerSecretModel);
            dynamic response;
            // Only the exact string "Post" creates; any other requestType takes the update path.
            if (requestType == "Post")
            {
                response = await _httpClientHelper!.PostJSONURI(new Uri(baseURI + ScimConstants.SS_URL.SS_CreateSecret), postString, baseURI, platformUrl);
            }
            else
            {
                // The current secret is read first so that properties not set below keep their
                // server values in the PUT body.
                var secretByIdResponse = await _httpClientHelper.GetURI(new Uri(baseURI + string.Format(ScimConstants.SS_URL.SS_SecretByIDUrl + secretId, Array.Empty<object>())), baseURI, platformUrl);
                if (!secretByIdResponse.IsSuccessStatusCode)
                    return await ConfigManager.SSError(secretByIdResponse);
                // Blocks on .Result inside an async method instead of awaiting.
                var existingSecretModel = JsonConvert.DeserializeObject<SecretServerSecretModel>(secretByIdResponse.Content.ReadAsStringAsync().Result);

                existingSecretModel.FolderId = endpoint?.FolderId;
                existingSecretModel.FieldList = secretFieldList;
                existingSecretModel.Id = secretId;
                existingSecretModel.Name = subscriber.Name;
                existingSecretModel.SiteId = endpoint?.SiteId ?? 1;

                postString = JsonConvert.SerializeObject(existingSecretModel);

                // The PUT replaces the field list with the template-built one, so unmapped fields
                // are sent as null.
                response = await _httpClientHelper!.PutJSONURI(new Uri(baseURI + ScimConstants.SS_URL.SS_CreateSecret + secretId), postString, baseURI, platformUrl);
            }


            if (response.IsSuccessStatusCode)
            {
                var jsonresponse =
                    JsonConvert.DeserializeObject<SecretServerSecretModel>(await response.Content.ReadAsStringAsync());

                // The id comes from the server's response body, so a new secret's id is known only
                // after this line.
                subscriber.Id = jsonresponse.Id;

                if (requestType == "Put")
                {
                    // Example: baseURI "h/api/" with no platform URL and id 42 gives "h/api/||42";
                    // with platform "p/" it gives "h/api/||p/||42".
                    string key = string.IsNullOrEmpty(platformUrl)
                    ? $"{baseURI}||{subscriber.Id}"
                    : $"{baseURI}||{platformUrl}||{subscriber.Id}";


                    // Nothing is cached when Notes or its token is empty; a cached token expires
                    // 20 minutes after it is set, and the log uses the BadRequest code like the
                    // other log calls here.
                    if (subscriber.Notes != null && !string.IsNullOrEmpty(subscriber.Notes.Token))
                    {
                        var cacheEntryOptions = new MemoryCacheEntryOptions().
                            SetAbsoluteExpiration(TimeSpan.FromMinutes(20));

                        _memoryCache.Set(key, subscriber.Notes.Token, cacheEntryOptions);
                        await LogManager.Add("Regenerated the non-expiry token and added it to the cache : " + subscriber.Name, System.Net.HttpStatusCode.BadRequest);
                    }
                }
                return subscriber;
            }
            else
            {
                return await ConfigManager.SSError(response);
            }
        }
        /// <summary>
        /// Returns the first record in the folder whose Name equals secretName exactly, which is
        /// case-sensitive, null when none does, or an SSError result when the request fails.
        /// </summary>
        private async Task<object?> CheckExistsSecret(string baseURI, int? folderId, string secretName, string platformUrl = "")
        {
            // A null folderId is formatted into the filter URL as an empty string.
            var responseSecretId = await _httpClientHelper!.GetURI(new Uri(baseURI + string.Format(ScimConstants.SS_URL.SS_RestrictedSecretsFilterUrl, folderId)), baseURI, platformUrl);
            if (responseSecretId.IsSuccessStatusCode)
            {
                var secretSummaryRequestResponse =
                    JsonConvert.DeserializeObject<SecretServerSecretsSummaryRequestResponse>(responseSecretId.Content.ReadAsStringAsync().Result);
                var secret = secretSummaryRequestResponse.Records.Where(x => x.Name == secretName).FirstOrDefault();
                if (secret != null)
                {
                    return secret;
                }
                return null;
            }
            else
            {
                return await ConfigManager.SSError(responseSecretId);
            }
        }
        /// <summary>
        /// Secret id 0 with "Post" means create; the endpoint is chosen by the subscriber's
        /// ServerUrl.
        /// </summary>
        internal async Task<object?> AddSubscriber(Subscriber subscriber)
        {

            var endpoint = await _configManager.SSEndpoint(subscriber.ServerUrl);


            return await CreateUpdateSecret(endpoint, subscriber, 0, "Post", string.Empty);
        }
        /// <summary>
        /// The id goes in as secretId, so the name check lets a secret keep its own name while
        /// another secret's name is rejected.
        /// </summary>
        internal async Task<object?> UpdateSubscriber(int id, Subscriber subscriber)
        {
            var endpoint = await _configManager.SSEndpoint(subscriber.ServerUrl);

            return await CreateUpdateSecret(endpoint, subscriber, id, "Put", string.Empty);
        }
        /// <summary>
        /// Returns the id of a folder named folderName, creating it when no folder matches; baseURI
        /// is expected complete, since the GetMethod() prefix is not added to it here. Returns an
        /// error value when either request fails.
        /// </summary>
        public async Task<object?> CreateFolder(SSEndpoint ssEndpoint,string folderName, string baseURI)
        {
            var platformUrl = string.Empty;


            if (!string.IsNullOrEmpty(ssEndpoint.PlatformURL))
            {
                platformUrl = await ConfigManager.GetMethod() + ssEndpoint.PlatformURL;
            }


            var response = await _httpClientHelper.GetURI(new Uri(baseURI + string.Format(ScimConstants.SS_URL.SS_All_Folders, folderName)), baseURI, platformUrl);
            if (response.IsSuccessStatusCode)
            {
                var folderObject =
                    JsonConvert.DeserializeObject<SecretServerFolderList>(await response.Content.ReadAsStringAsync());
                // Only a record whose FolderName equals folderName exactly counts; any other
                // record the search returns is ignored.
                var folderId = folderObject.records.Where(x => x.FolderName == folderName).FirstOrDefault()?.Id;
                // Any non-null id counts as found, so this test reduces to folderId != null.
                if (folderId > 0 || folderId != null)
                {
                    return folderId;
                }
                else
                {
                    // New folders are created at the top level with ParentFolderId -1 and folder
                    // type 1, and inherit neither permissions nor secret policy.
                    var folder = new SecretServerFolder();
                    folder.FolderName = folderName;
                    folder.FolderTypeId = 1;
                    folder.ParentFolderId = -1;
                    folder.InheritPermissions = false;
                    folder.InheritSecretPolicy = false;
                    var postFolder = JsonConvert.SerializeObject(folder);
                    // The create URI is built by ConstructRequestUri rather than by string
                    // concatenation as elsewhere.
                    var responseFolder = await _httpClientHelper.PostJSONURI(HTTPClientHelper.ConstructRequestUri(baseURI, ScimConstants.SS_URL.SS_CreateFolder), postFolder, baseURI, platformUrl);
                    if (responseFolder.IsSuccessStatusCode)
                    {
                        var createdFolder =
                            JsonConvert.DeserializeObject<SecretServerFolder>(await responseFolder.Content.ReadAsStringAsync());
                        return createdFolder.Id;
                    }
                    else
                    {
                        return await ConfigManager.SSError(responseFolder);
                    }
                }
            }
            else
            {
                return await ConfigManager.SSError(response);
            }
        }
        /// <summary>
        /// Reads one secret by id with the same field mapping as GetSubscribers. It does not reset
        /// the token first, and it does not exclude the endpoint's own SecretId.
        /// </summary>
        internal async Task<object> GetSubscriberById(int id, string baseUrl)
        {
            //Fetch a single subscriber from secret server by secret ID

            var scEndpointCont = new SSEndpointController(_configManager!);


            var ssendpoint = await scEndpointCont.GetSSEndpoint(baseUrl);
            if (ssendpoint == null)
            {
                return SSErrorType.Secret_Server_Not_Configured;
            }

            var ssBaseUrl = await ConfigManager.GetMethod() + ssendpoint.BaseURI;
            var platformUrl = string.Empty;


            if (!string.IsNullOrEmpty(ssendpoint.PlatformURL))
            {
                platformUrl = await ConfigManager.GetMethod() + ssendpoint.PlatformURL;
            }

            // An id that is not in the configured folder is still returned, since the request does
            // not filter by folder.
            var secretResponse = await _httpClientHelper!.GetURI(new Uri(ssBaseUrl + ScimConstants.SS_URL.SS_CreateSecret + id), ssBaseUrl, platformUrl);
            if (secretResponse.IsSuccessStatusCode)
            {
                var jsondataSecret = await secretResponse.Content.ReadAsStringAsync();
                var secretdetail = JsonConvert.DeserializeObject<SecretServerSecretModel>(jsondataSecret);
                var subscriber = new Subscriber();
                subscriber.Id = secretdetail.Id;
                subscriber.Name = secretdetail.Name;
                foreach (var field in secretdetail.FieldList)
                {
                    if (field.FieldName.ToLower() == "url")
                    {
                        subscriber.BaseURI = field.ItemValue;
                    }
                    else if (field.FieldName.ToLower() == "username")
                    {
                        subscriber.UserName = field.ItemValue;
                    }
                    else if (field.FieldName.ToLower() == "password")
                    {
                        subscriber.Password = field.ItemValue;
                    }
                    else if (field.FieldName.ToLower() == "notes" && !String.IsNullOrEmpty(field.ItemValue))
                    {
                        Notes notes = JsonConvert.DeserializeObject<Notes>(field.ItemValue);
                        subscriber.Notes = notes;
                    }
                }
                // As in GetSubscribers, the role is always Application.
                subscriber.Role = Convert.ToString(Roles.Application);
                return subscriber;
            }
            else
            {
                //Error Capture Log
                var jsonError = "";
                if (secretResponse.Content != null)
                {
                    jsonError = await secretResponse.Content.ReadAsStringAsync();
                }
                else
                {
                    // Used only when the failed response has no content, so the log still names
                    // the request path and status.
                    jsonError = secretResponse.StatusCode.ToString() + " Method: ConfigManager => GetSubscribers => GetSecretbyId => " + baseUrl + ScimConstants.SS_URL.SS_CreateSecret + id;

                }
                await LogManager.Add(jsonError, System.Net.HttpStatusCode.BadRequest);
                // The error value goes back to the caller in place of a Subscriber, so the caller
                // must check the returned type.
                return await ConfigManager.SSError(secretResponse);
            }
        }
    }
}
