/*
 * Reads models of one type from the API through the shared SFBasicApi client, using MsgPack and
 * this reader's outage feature list for each call. Object-typed methods wrap the typed ones for
 * callers that do not know the model type.
 */
using Engage.Core.Globals;
using Engage.Core.Helpers;
using System.Collections;
using System.Collections.Concurrent;

namespace Engage.Core.Data.Shared
{
  /// <summary>
  /// Can read data from an API Controller.
  /// </summary>
  public class SFApiReader<TModel> : IDataReader<TModel>, IDataObjectReader
    where TModel : IGloballyUnique
  {
    public SFApiReader() : this(new List<PlannedOutageFeature>())
    {
    }

    /// <summary>
    /// If a planned outage is occurring for one of these features, then this command will be blocked.
    /// </summary>
    public List<PlannedOutageFeature> OutageFeaturesToCheck { get; set; } = new List<PlannedOutageFeature>();

    public SFApiReader(List<PlannedOutageFeature> outageFeaturesToCheck)
    {
      // A null list becomes empty, so the outage filter always has a list to combine with the
      // configured one.
      OutageFeaturesToCheck = outageFeaturesToCheck ?? new List<PlannedOutageFeature>();
    }

    public async Task<IEnumerable<TModel>> GetAllAsync()
    {
      return await SFBasicApi.Client.GetAllAsync<TModel>(OutageFeaturesToCheck, SerializationType.MsgPack);
    }

    public async Task<IEnumerable<object>> GetAllObjectsAsync()
    {
      // Cast returns the same items typed as object.
      return (await GetAllAsync()).Cast<object>();
    }

    public async Task<TModel> GetAsync(Guid id)
    {
      // An empty Guid returns default without a request.
      if (id == default(Guid)) return default(TModel);
      // The root Guid returns default for SFUser and BusinessEntity without a request; any other
      // model type is still requested.
      if (id == Constants.General.RootGuid)
      {
        if (typeof(TModel) == typeof(SFUser) || typeof(TModel) == typeof(BusinessEntity))
          return default(TModel);
      }
      return await SFBasicApi.Client.GetAsync<TModel>(id, OutageFeaturesToCheck, SerializationType.MsgPack);
    }
    public async Task<object> GetObjectAsync(Guid id)
    {
      return await GetAsync(id);
    }
  }
}
