using Engage.Core.Helpers;

namespace Engage.Core.Data.Shared
{
  /// <summary>
  /// Settings for SFApiCore. ApiRoot must be non-empty or the core constructor throws.
  /// </summary>
  public class SFApiClientConfig
  {
    public SFApiClientConfig()
    {
    }

    /// <summary>
    /// Without a token callback, requests go out unauthenticated and a 401 cannot be retried.
    /// </summary>
    public SFApiClientConfig(string apiRoot, bool isReadOnly = false, bool throwWhenWriteAttemptedInReadOnlyMode = true)
    {
      ApiRoot = apiRoot;
      IsReadOnly = isReadOnly;
      ShouldThrowWhenWriteAttemptedInReadOnlyMode = throwWhenWriteAttemptedInReadOnlyMode;
    }

    /// <summary>
    /// Callbacks left null fall back to the shared HttpClient, no token, and throwing on 401.
    /// </summary>
    public SFApiClientConfig(string apiRoot, Func<Task<string>> getBearerToken, Func<Task<HttpClient>> getClient = null, Func<Task<NotAuthorizedHandledInfo>> handleNotAuthenticated = null, bool isReadOnly = false, bool throwWhenWriteAttemptedInReadOnlyMode = true)
    {
      ApiRoot = apiRoot;
      GetBearerToken = getBearerToken;
      GetClient = getClient;
      HandleNotAuthenticated = handleNotAuthenticated;
      IsReadOnly = isReadOnly;
      ShouldThrowWhenWriteAttemptedInReadOnlyMode = throwWhenWriteAttemptedInReadOnlyMode;
    }

    /// <summary>
    /// Returns the url to the API
    /// </summary>
    private string apiRoot = string.Empty;
    public string ApiRoot
    {
      get
      {
        return apiRoot;
      }
      set
      {
        apiRoot = value.TrimEnd('/');
      }
    }

    /// <summary>
    /// Planned outage features that are checked for every request.
    /// </summary>
    public List<PlannedOutageFeature> PlannedOutageTypesToCheck { get; set; } = new List<PlannedOutageFeature>();

    /// <summary>
    /// True if planned outage checks should be bypassed.
    /// </summary>
    public bool ShouldBypassPlannedOutageCheck { get; set; }

    /// <summary>
    /// How long to cache the planned outage records before a new request is made.
    /// </summary>
    public TimeSpan PlannedOutageCacheDuration { get; set; } = new TimeSpan(0, 2, 0); //Default to 2 minutes.

    /// <summary>
    /// Gets an HttpClient to make requests.
    /// </summary>
    public Func<Task<HttpClient>> GetClient { get; set; }

    /// <summary>
    /// Gets a bearer token for the authenticated user.
    /// </summary>
    public Func<Task<string>> GetBearerToken { get; set; }

    /// <summary>
    /// A callback that handled when an operation did not auth. Useful for logging the user out, etc
    /// </summary>
    public Func<Task<NotAuthorizedHandledInfo>> HandleNotAuthenticated { get; set; }

    /// <summary>
    /// A callback that handled when the api is currently locked out due to a Planned Outage.
    /// </summary>
    public Func<ApiRequestContext, Task> HandleRequestWhenApiIsLocked { get; set; }

    /// <summary>
    /// A callback that handled when a write is attempted while writes are not allowed.
    /// </summary>
    public Func<ApiRequestContext, Task> HandleAttemptedWriteWhenNotAllowed { get; set; }

    /// <summary>
    /// True if this system is read only. All writing operations will be ignored. Will ignore write operations without an ex being thrown.
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// True if an exception should be thrown when a write is attempted and IsReadOnly is true.
    /// </summary>
    public bool ShouldThrowWhenWriteAttemptedInReadOnlyMode { get; set; }

    /// <summary>
    /// True if an exception should be thrown when an operation is attempted and the api is locked by a Planned Outage.
    /// </summary>
    public bool ShouldThrowWhenOperationAttemptedAndApiIsLocked { get; set; }

    /// <summary>
    /// True if we should audit all write operations. Useful for debugging, but pointless otherwise.
    /// </summary>
    public bool ShouldAuditOperations { get; set; }

    /// <summary>
    /// The name of the file to audit writes to. Defaults to ApiSaveAudit.txt
    /// </summary>
    public string AuditFileName { get; set; }

    /// <summary>
    /// Returns an empty path when auditing is off; callers only use the path while
    /// ShouldAuditOperations is true.
    /// </summary>
    public string GetAuditPath()
    {
      if (!ShouldAuditOperations) return string.Empty;

      var fileName = AuditFileName;
      if (string.IsNullOrEmpty(fileName))
        fileName = "ApiSaveAudit.txt";

      // Audit files live under the local folder in Engage/ApiAudits, and the directory is created
      // on every call if absent.
      var folder = FileSystemHelper.GetLocalFolder();
      var basePath = Path.Combine(folder, "Engage", "ApiAudits");
      FileSystemHelper.EnsureDirectoryExists(basePath);
      return Path.Combine(basePath, fileName);
    }
  }
}
