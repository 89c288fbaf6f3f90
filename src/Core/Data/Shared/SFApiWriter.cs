using Engage.Core.Helpers;
using System.Collections.Concurrent;

namespace Engage.Core.Data.Shared
{
  /// <summary>
  /// Can write data to an API Controller.
  /// </summary>
  public class SFApiWriter<TModel> : IDataWriter<TModel>
    where TModel : IGloballyUnique
  {
    public SFApiWriter() : this(new List<PlannedOutageFeature>())
    {
    }

    /// <summary>
    /// If a planned outage is occurring for one of these features, then this command will be blocked.
    /// </summary>
    public List<PlannedOutageFeature> OutageFeaturesToCheck { get; set; } = new List<PlannedOutageFeature>();

    public SFApiWriter(List<PlannedOutageFeature> outageFeaturesToCheck)
    {
      OutageFeaturesToCheck = outageFeaturesToCheck ?? new List<PlannedOutageFeature>();
    }

    public async Task<OperationResult<TModel>> AddOrUpdateAsync(TModel model)
    {
      // IsSuccess is always true here; a failed request surfaces as an exception from the client
      // instead of a false result.
      var result = await SFBasicApi.Client.AddOrUpdateAsync(model, OutageFeaturesToCheck, SerializationType.MsgPack);
      return new OperationResult<TModel>()
      {
        IsSuccess = true,
        Model = result
      };
    }
  }
}
