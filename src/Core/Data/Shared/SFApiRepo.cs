/*
 * Combines a reader, writer and deleter for one model type behind a single repository interface,
 * forwarding each operation to the matching component. All three components are built around the
 * same outage feature list, so they check the same planned outages.
 */
using System.Collections.Concurrent;

namespace Engage.Core.Data.Shared
{
  /// <summary>
  /// Can read and write data through an API Controller.
  /// </summary>
  public class SFApiRepo<TModel> : IDataRepository<TModel>
    where TModel : IGloballyUnique
  {
    /// <summary>
    /// The parameterless constructor chains to the list constructor so that Reader, Writer and
    /// Deleter are always created.
    /// </summary>
    public SFApiRepo() : this(new List<PlannedOutageFeature>())
    {
    }

    /// <summary>
    /// If a planned outage is occurring for one of these features, then this command will be blocked.
    /// </summary>
    public List<PlannedOutageFeature> OutageFeaturesToCheck { get; set; } = new List<PlannedOutageFeature>();

    public SFApiRepo(List<PlannedOutageFeature> outageFeaturesToCheck)
    {
      // The components receive this same list instance, so adding items to it affects all three;
      // assigning a new list to this property later does not reach them.
      OutageFeaturesToCheck = outageFeaturesToCheck ?? new List<PlannedOutageFeature>();
      Reader = new SFApiReader<TModel>(OutageFeaturesToCheck);
      Writer = new SFApiWriter<TModel>(OutageFeaturesToCheck);
      Deleter = new SFApiDeleter<TModel>(OutageFeaturesToCheck);
    }

    public SFApiReader<TModel> Reader { get; }
    public SFApiWriter<TModel> Writer { get; }
    public SFApiDeleter<TModel> Deleter { get; }

    public Task<OperationResult<TModel>> AddOrUpdateAsync(TModel model)
    {
      return Writer.AddOrUpdateAsync(model);
    }

    public Task<OperationResult<TModel>> DeleteAsync(Guid id)
    {
      return Deleter.DeleteAsync(id);
    }

    public Task<IEnumerable<TModel>> GetAllAsync()
    {
      return Reader.GetAllAsync();
    }

    public Task<IEnumerable<object>> GetAllObjectsAsync()
    {
      return Reader.GetAllObjectsAsync();
    }

    public Task<TModel> GetAsync(Guid id)
    {
      return Reader.GetAsync(id);
    }
    public Task<object> GetObjectAsync(Guid id)
    {
      return Reader.GetObjectAsync(id);
    }
  }
}
