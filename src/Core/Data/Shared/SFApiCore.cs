/*
 * Sends GET, POST and DELETE requests to the configured API root and turns the responses into
 * models, checking planned outages and read-only mode before each request. ExecuteGet,
 * ExecuteDelete and ExecutePost all go through ExecuteAndGetResponse, which calls
 * ExecuteAndGetHttpResponse. That method builds an ApiRequestContext from the cached outage
 * records, skips the call when the API is locked or writes are blocked, and otherwise sends it
 * with a bearer-token client and audits it. Unsuccessful or missing responses go to CheckAccess,
 * which may re-run the request once after the not-authenticated handler asks for it. The outage
 * cache and the audit semaphore are state shared by all calls on one instance.
 */
using Engage.Core.Globals;
using Engage.Core.Helpers;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;

namespace Engage.Core.Data.Shared
{
  public partial class SFApiCore
  {
    /// <summary>
    /// Set by the constructor after validation; every request reads its callbacks and flags at call
    /// time, so changing properties on it affects later calls.
    /// </summary>
    public SFApiClientConfig Config { get; set; }

    /// <summary>
    /// The config setter trims trailing slashes, which is why paths are joined with a single "/"
    /// here and in GetOutageRecords.
    /// </summary>
    public string ApiRoot => Config.ApiRoot;

    /// <summary>
    /// One permit, so only one audit append runs at a time for this instance and concurrent
    /// requests cannot interleave lines in the audit file.
    /// </summary>
    private SemaphoreSlim AuditLock
    {
      get;
    } = new SemaphoreSlim(1, 1);

    //Outage items won't be retrieved more than once per PlannedOutageCacheDuration.
    private List<PlannedOutageRecord> OutageRecords { get; set; } = new List<PlannedOutageRecord>();
    /// <summary>
    /// Starting at MinValue makes the first GetOutageRecords call always fetch, because MinValue
    /// plus the cache duration is already in the past.
    /// </summary>
    private DateTimeOffset LastOutageRecordRetrieval { get; set; } = DateTimeOffset.MinValue;

    public SFApiCore(SFApiClientConfig configuration)
    {
      // Both checks run once here, so later code reads Config and ApiRoot without null checks.
      if (configuration == null)
        throw new ArgumentNullException("Configuration is required in order to use the API client. Make sure SFBasicApiClient is configured");
      if (string.IsNullOrEmpty(configuration.ApiRoot))
        throw new ArgumentNullException("Configuration of the API Root is required in order to use the API client. Make sure SFBasicApiClient is configured properly");
      Config = configuration;
    }

    /// <summary>
    /// Returns a list of current planned outage records.
    /// </summary>
    public async Task<List<PlannedOutageRecord>> GetOutageRecords(List<PlannedOutageFeature> outageChecks)
    {
      // With the config-level bypass the cache is neither read nor refreshed, and every lock or
      // write check sees an empty list.
      if (Config.ShouldBypassPlannedOutageCheck)
        return new List<PlannedOutageRecord>();

      if (outageChecks == null)
        outageChecks = new List<PlannedOutageFeature>();

      // Example: last retrieval 10:00 with the default 2 minutes expires at 10:02; a call at 10:01
      // uses the cached list and a call at 10:03 fetches again.
      var expires = LastOutageRecordRetrieval.Add(Config.PlannedOutageCacheDuration);
      // Cached or freshly fetched, only the records matching the configured or requested features
      // are returned.
      if (DateTimeOffset.Now > expires)
      {
        // The outage fetch always uses MsgPack, whatever serialization the triggering request
        // uses.
        var serializationType = SerializationType.MsgPack;

        string url = Config.ApiRoot + "/api/" + SFControllerNames.PlannedOutage + "/GetAllActive";
        url = this.ApplySerializationToUrl(url, serializationType);

        //Override this only for the outage check.
        HttpClient client;
        // This client gets no bearer token applied, unlike GetClientWithBearerToken.
        if (Config.GetClient != null)
          client = await Config.GetClient();
        else
          client = SharedHttpClient.Client;

        List<PlannedOutageRecord> results = new List<PlannedOutageRecord>();
        var response = await client.GetAsync(url);
        var responseText = await response.Content.ReadAsStringAsync();
        // The timestamp is set before the empty check, so an empty body still starts a new cache
        // window and keeps the previously cached records for later calls.
        LastOutageRecordRetrieval = DateTimeOffset.Now;
        if (string.IsNullOrEmpty(responseText))
          return results;

        results = SerializationHelper.Deserialize<List<PlannedOutageRecord>>(responseText, serializationType);
        OutageRecords = results;
      }
      // A record is kept when its feature is in either list; with config [A], call [B] and records
      // for A, B and C, the result holds A and B.
      return OutageRecords.Where(m => Config.PlannedOutageTypesToCheck.Contains(m.Feature) || outageChecks.Contains(m.Feature)).ToList();
    }

    internal async Task<ApiRequestContext> CreateContext(string url, object body, List<PlannedOutageFeature> outageChecks)
    {
      List<PlannedOutageRecord> outageRecords = await GetOutageRecords(outageChecks);
      // Union drops duplicates, and a null per-call list counts as empty, so the context lists
      // every feature that was checked.
      List<PlannedOutageFeature> outageFeatures = Config.PlannedOutageTypesToCheck.Union(outageChecks ?? new List<PlannedOutageFeature>()).ToList();
      // The context travels to the locked and write-blocked callbacks, so they see the URL, the
      // JSON form of the body and the records behind the decision.
      return new ApiRequestContext()
      {
        JsonBody = body?.SerializeToJson(),
        OutageFeatures = outageFeatures,
        OutageRecords = outageRecords,
        Url = url,
        WasPlannedOutageBypassed = Config.ShouldBypassPlannedOutageCheck
      };
    }

    /// <summary>
    /// Returns true if any outages are occurring that block all on this server.
    /// </summary>
    public bool IsApiLockedByPlannedOutage(ApiRequestContext context, bool bypassPlannedOutageCheck = false)
    {
      // The per-call bypass is handled here; the config-level bypass is handled in the list
      // overload.
      if (bypassPlannedOutageCheck) return false;
      return IsApiLockedByPlannedOutage(context.OutageRecords);
    }

    /// <summary>
    /// Returns true if any outages are occurring that block all on this server.
    /// </summary>
    public bool IsApiLockedByPlannedOutage(List<PlannedOutageRecord> outageRecords)
    {
      if (Config.ShouldBypassPlannedOutageCheck)
        return false;

      // A record counts only while DateTime.UtcNow is strictly between Starts and Ends, and only
      // the Locked type blocks everything.
      return outageRecords.Any(m => m.Type == PlannedOutageType.Locked && DateTime.UtcNow > m.Starts && DateTime.UtcNow < m.Ends);
    }

    /// <summary>
    /// Returns true if any outages are occurring that prevent writes on this server.
    /// </summary>
    public bool IsWriteBlockedByPlannedOutage(ApiRequestContext context, bool bypassPlannedOutageCheck = false)
    {
      if (bypassPlannedOutageCheck) return false;
      return IsWriteBlockedByPlannedOutage(context.OutageRecords);
    }

    /// <summary>
    /// Returns true if any outages are occurring that prevent writes on this server.
    /// </summary>
    public bool IsWriteBlockedByPlannedOutage(List<PlannedOutageRecord> outageRecords)
    {
      if (Config.ShouldBypassPlannedOutageCheck)
        return false;

      // A lock also blocks writes, so this returns true for Locked as well as ReadOnly records.
      if (IsApiLockedByPlannedOutage(outageRecords)) return true;
      return outageRecords.Any(m => m.Type == PlannedOutageType.ReadOnly && DateTime.UtcNow > m.Starts && DateTime.UtcNow < m.Ends);
    }

    internal async Task<bool> IsWriteAllowed(ApiRequestContext context, bool bypassPlannedOutageCheck = false)
    {
      var isWriteBlockedByPlannedOutage = IsWriteBlockedByPlannedOutage(context, bypassPlannedOutageCheck);
      // Writes are refused when an outage blocks them or the whole config is read-only.
      bool isReadOnly = isWriteBlockedByPlannedOutage || Config.IsReadOnly;

      // The callback runs before the throw check, so it sees the attempt even when an exception
      // follows.
      if (isReadOnly && Config.HandleAttemptedWriteWhenNotAllowed != null)
        await Config.HandleAttemptedWriteWhenNotAllowed(context);

      if (isReadOnly && Config.ShouldThrowWhenWriteAttemptedInReadOnlyMode)
        throw new Exception("Api is in read only mode. Only read operations are allowed");

      // A false result without a throw makes the caller skip the request and leave its response
      // null.
      return !isReadOnly;
    }

    private async Task AddPreAudit(string url, string id, HttpMethod method)
    {
      // Tab-separated audit lines; id is empty when the body does not implement IGloballyUnique.
      await WriteAudit($"{method}\t{url}\tId:{id}\tPre-Op");
    }
    private async Task AddPostAudit(string url, string id, HttpMethod method, string responseCode)
    {
      await WriteAudit($"{method}\t{url}\tId:{id}\tPost-Op\t{responseCode}");
    }

    private async Task WriteAudit(string text)
    {
      // Auditing is a no-op unless ShouldAuditOperations is set, so no file or folder is touched
      // otherwise.
      if (Config.ShouldAuditOperations)
      {
        try
        {
          await AuditLock.WaitAsync();
          // GetAuditPath builds the path and ensures the folder exists on every write.
          using (var sw = File.AppendText(Config.GetAuditPath()))
          {
            await sw.WriteLineAsync(text);
          }
        }
        finally
        {
          AuditLock.Release();
        }
      }
    }

    /// <summary>
    /// Returns an HttpClient with the bearer token applied. Without a GetClient it is a new client
    /// over the shared handler, so one caller's token never reaches another's requests.
    /// </summary>
    public async Task<HttpClient> GetClientWithBearerToken()
    {
      HttpClient client;
      if (Config.GetClient != null)
        client = await Config.GetClient();
      else
        client = new HttpClient(SharedHttpClient.Handler, false);

      string token = string.Empty;
      if (Config.GetBearerToken != null)
        token = await Config.GetBearerToken();
      // A null or empty token leaves the Authorization header unset, so the request goes out
      // unauthenticated.
      if (!string.IsNullOrEmpty(token))
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

      return client;
    }

    /// <summary>
    /// This will check for Failure and Unauth. If the request should be made again after authentication it is retried once.
    /// </summary>
    public async Task<ApiReponseInfo> CheckAccess(HttpResponseMessage response, Func<int, Task<HttpResponseMessage>> retryMethod = null, int tryCount = 0)
    {
      if (response != null)
      {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
          if (Config.HandleNotAuthenticated != null)
          {
            // When a handler is set but no token is available, this throws before the handler
            // runs, since re-authenticating cannot help a client with no token source.
            if (Config.GetBearerToken == null || string.IsNullOrEmpty(await Config.GetBearerToken()))
              throw new InvalidOperationException("Authentication is required to make this request. Setup GetBearerToken in order to make authenticated requests");

            var noAuthHandledInfo = await Config.HandleNotAuthenticated().ConfigureAwait(true);
            // tryCount below 1 allows one retry: the first call has 0, the retry runs with 1, and
            // a second 401 falls through to the ShouldReturnDefault branch.
            if (tryCount < 1 && noAuthHandledInfo.ShouldRetryRequeset && retryMethod != null)
            {
              var newTryCount = tryCount + 1;
              var retryResponse = await retryMethod(newTryCount);
              return await CheckAccess(retryResponse, retryMethod, newTryCount);
            }
            else
            {
              // ShouldReturnDefault turns the 401 into a non-fatal result, so
              // ExecuteAndGetResponse returns its default value instead of throwing.
              if (!noAuthHandledInfo.ShouldReturnDefault)
                throw new InvalidOperationException("Authentication is required to make this request");
              else
                return new ApiReponseInfo()
                {
                  IsFatalError = false,
                  NotAuthorizedInfo = noAuthHandledInfo,
                  Reponse = response
                };
            }
          }
          else
          {
            throw new InvalidOperationException("Authentication is required to make this request. Setup HandleNotAuthenticated in order to handle requests that are not authenticated. This is useful for routing a user to login when not authenticated.");
          }
        }
        else if (response.StatusCode == HttpStatusCode.Forbidden)
        {
          // 403 is never retried or passed to the handler.
          throw new InvalidOperationException("You do not have the permissions necessary to make this request");
        }
      }
      // Any other status, or a null response from a blocked write or locked API, is marked fatal
      // so the caller throws; a retry that succeeded also lands here, and the caller reads it.
      return new ApiReponseInfo()
      {
        IsFatalError = true,
        Reponse = response
      };
    }

    public async Task<TModel> GetFromPathAsync<TModel>(string path, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NewtonsoftJson, bool bypassPlannedOutageCheck = false)
    {
      // The path is relative to ApiRoot and must not start with a slash, or the URL gets a double
      // slash.
      path = ApiRoot + "/" + path;
      path = this.ApplySerializationToUrl(path, serializationType);
      return await ExecuteGet<TModel>(path, outageChecks, serializationType, bypassPlannedOutageCheck: bypassPlannedOutageCheck);
    }

    /// <summary>
    /// isGetActuallyWrite puts a GET under the same write checks as POST and DELETE.
    /// </summary>
    internal async Task<TModel> ExecuteGet<TModel>(string url, List<PlannedOutageFeature> outageChecks, SerializationType serializationType, bool createIfNull = false, bool isGetActuallyWrite = false, bool bypassPlannedOutageCheck = false)
    {
      return await this.ExecuteAndGetResponse<TModel>(HttpMethod.Get, url, null, outageChecks, serializationType, createIfNull, isGetActuallyWrite: isGetActuallyWrite, bypassPlannedOutageCheck: bypassPlannedOutageCheck);
    }

    internal async Task<TModel> ExecuteGetWithBody<TModel>(string url, object bodyContent, List<PlannedOutageFeature> outageChecks, SerializationType serializationType, bool createIfNull = false, bool isGetActuallyWrite = false, bool bypassPlannedOutageCheck = false)
    {
      return await this.ExecuteAndGetResponse<TModel>(HttpMethod.Get, url, bodyContent, outageChecks, serializationType, createIfNull, isGetActuallyWrite: isGetActuallyWrite, bypassPlannedOutageCheck: bypassPlannedOutageCheck);
    }

    internal async Task<TModel> ExecuteDelete<TModel>(string url, List<PlannedOutageFeature> outageChecks, SerializationType serializationType, bool createIfNull = false)
    {
      return await this.ExecuteAndGetResponse<TModel>(HttpMethod.Delete, url, null, outageChecks, serializationType, createIfNull);
    }

    internal async Task<TModel> ExecutePost<TModel>(string url, object content, List<PlannedOutageFeature> outageChecks, SerializationType serializationType, bool createIfNull = false)
    {
      return await this.ExecuteAndGetResponse<TModel>(HttpMethod.Post, url, content, outageChecks, serializationType, createIfNull);
    }

    internal async Task<TModel> ExecuteAndGetResponse<TModel>(HttpMethod method, string url, object body, List<PlannedOutageFeature> outageChecks, SerializationType serializationType,
      bool createIfNull = false, bool isGetActuallyWrite = false, bool bypassPlannedOutageCheck = false)
    {
      // This default is returned when the body is empty or authentication failure is handled with
      // ShouldReturnDefault.
      TModel result = GetDefaultResult<TModel>(createIfNull);
      HttpResponseMessage response = await ExecuteAndGetHttpResponse(method, url, body, outageChecks, serializationType, 0, isGetActuallyWrite, bypassPlannedOutageCheck);

      if (response == null || !response.IsSuccessStatusCode)
      {
        // The retry lambda re-runs the whole request, including a fresh context and outage check,
        // passing the try count as tryNumber.
        var checkAccessResult = await CheckAccess(response, tryCount => ExecuteAndGetHttpResponse(method, url, body, outageChecks, serializationType, tryCount, isGetActuallyWrite, bypassPlannedOutageCheck));
        if (!checkAccessResult.IsFatalError)
          return result;
        // A retry that succeeded after authentication is read like a first success.
        response = checkAccessResult.Reponse;
        if (response == null || !response.IsSuccessStatusCode)
        {
          // Any response still missing or unsuccessful after CheckAccess is handed to the failure
          // helper.
          result = await ThrowInvalidOperationErrorBecauseOfFailure<TModel>(response);
          return result;
        }
      }

      var responseText = await response.Content.ReadAsStringAsync();
      if (string.IsNullOrEmpty(responseText))
      {
        return result;
      }
      else
      {
        // The body is read with the same serialization type the URL was built for, so both must
        // match.
        result = SerializationHelper.Deserialize<TModel>(responseText, serializationType);
        return result;
      }
    }

    internal async Task<HttpResponseMessage> ExecuteAndGetHttpResponse(HttpMethod method, string url, object body, List<PlannedOutageFeature> outageChecks, SerializationType serializationType, int tryNumber = 0, bool isGetActuallyWrite = false, bool bypassPlannedOutageCheck = false)
    {
      HttpResponseMessage response = null;

      // The context is built on every attempt, so a retry reads the outage cache again.
      var context = await CreateContext(url, body, outageChecks);

      // When locked, no request is sent and no audit is written; unless configured to throw, the
      // null response goes through CheckAccess and the failure helper.
      if (IsApiLockedByPlannedOutage(context, bypassPlannedOutageCheck))
      {
        if (Config.HandleRequestWhenApiIsLocked != null)
          await Config.HandleRequestWhenApiIsLocked(context);

        if (Config.ShouldThrowWhenOperationAttemptedAndApiIsLocked)
          throw new Exception("API is currently locked. No API operations allowed a this time.");
      }
      else
      {
        var client = await GetClientWithBearerToken();

        string id = string.Empty;
        if (body is IGloballyUnique entity)
          id = entity.Id.ToString();
        // The pre-op line is written before the method check, so an unsupported method still
        // leaves a pre-op entry.
        await AddPreAudit(url, id, method);

        if (method == HttpMethod.Get)
        {
          HttpContent bodyContent = null;
          // HttpContent bodies are sent unchanged; any other body is serialized with the requested
          // type.
          if (body is HttpContent)
          {
            bodyContent = (HttpContent)body;
          }
          else if (body != null)
          {
            bodyContent = this.CreateHttpStringContent(body, serializationType);
          }

          if (isGetActuallyWrite)
          {
            //This 'Get' is really a post operation. So we hold it back if we aren't supposed to allow writes.
            if (await IsWriteAllowed(context, bypassPlannedOutageCheck))
            {
              if (bodyContent == null)
                response = await client.GetAsync(url);
              else
                response = await GetWithBodyAsync(client, url, bodyContent);
            }
          }
          else
          {
            if (bodyContent == null)
              response = await client.GetAsync(url);
            else
              response = await GetWithBodyAsync(client, url, bodyContent);
          }
        }
        else if (method == HttpMethod.Post)
        {
          if (await IsWriteAllowed(context, bypassPlannedOutageCheck))
          {
            // The null-body check runs only after the write is allowed, so a blocked POST with a
            // null body returns null instead of throwing.
            if (body == null)
              throw new ArgumentException("Body must not be null to post");
            HttpContent postContent = null;
            if (body is HttpContent)
              postContent = (HttpContent)body;
            else
              postContent = this.CreateHttpStringContent(body, serializationType);
            response = await client.PostAsync(url, postContent);
          }
        }
        else if (method == HttpMethod.Delete)
        {
          if (await IsWriteAllowed(context, bypassPlannedOutageCheck))
            response = await client.DeleteAsync(url);
        }
        else
        {
          throw new InvalidOperationException($"Http method {method} is not supported");
        }

        // The post-op line is written only when a request was actually sent.
        if (response != null)
          await AddPostAudit(url, id, method, response.StatusCode.ToString());
      }
      return response;
    }

    /// <summary>
    /// HttpClient.GetAsync cannot carry content, so a GET with a body is built as a request message
    /// and sent with SendAsync.
    /// </summary>
    private static async Task<HttpResponseMessage> GetWithBodyAsync(HttpClient client, string url, HttpContent body)
    {
      var request = new HttpRequestMessage()
      {
        Method = HttpMethod.Get,
        RequestUri = new Uri(url),
        Content = body
      };

      return await client.SendAsync(request).ConfigureAwait(false);
    }

    /// <summary>
    /// These wrappers forward to SFApiHelper so partial-class code can call them as instance
    /// members.
    /// </summary>
    public string ApplySerializationToUrl(string url, SerializationType serializationType = SerializationType.NewtonsoftJson)
    {
      return SFApiHelper.ApplySerializationToUrl(url, serializationType);
    }
    public Task<TResponse> ThrowInvalidOperationErrorBecauseOfFailure<TResponse>(HttpResponseMessage response)
    {
      return SFApiHelper.ThrowInvalidOperationErrorBecauseOfFailure<TResponse>(response);
    }
    internal StringContent CreateHttpStringContent<TModel>(TModel model, SerializationType serializationType)
    {
      return SFApiHelper.CreateHttpStringContent(model, serializationType);
    }
    private static string GetSerializationHeader(SerializationType serializationType)
    {
      return SFApiHelper.GetSerializationHeader(serializationType);
    }
  }
}
