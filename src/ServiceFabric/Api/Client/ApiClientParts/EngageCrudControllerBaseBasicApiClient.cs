/*
 * Exposes the standard CRUD, tag and revision calls for one model type by forwarding each to an
 * SFBasicApiCrudOperationsCore built on the same SFApiCore. TModel picks the API route for every
 * call and the result type for model calls, while TArchive is only the element type of the two
 * revision lists. Nothing here changes arguments, adds checks or touches SFRepos caches, so
 * behavior on nulls, empty results and failures is that of the core.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Engage.Core.Data.Shared;

namespace Engage.ServiceFabric.Api.Client.ApiClientParts;

public class EngageCrudControllerBaseBasicApiClient<TModel, TArchive> : ISFBasicApiCrudOperations<TModel, TArchive> where TModel : IGloballyUnique
{
    /// <summary>
    /// Set only in the constructor, because the setter is private and no other member assigns it.
    /// </summary>
    internal SFBasicApiCrudOperationsCore BasicOperations { get; private set; }
    internal SFApiCore Core { get; private set; }

    public EngageCrudControllerBaseBasicApiClient(SFApiCore core)
    {
        Core = core;
        // Sharing one core means this wrapper and its operations object use the same API root and
        // request methods.
        BasicOperations = new SFBasicApiCrudOperationsCore(core);
    }

    public Task<TModel?> AddOrUpdateAsync(TModel model, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.AddOrUpdateAsync(model, outageChecks, serializationType);
    }

    public Task<EngageTag?> AddTagAsync(EngageTag tag, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        // The tag itself names no model; TModel only fixes the route, so the same tag sent through
        // wrappers for two model types goes to two endpoints.
        return BasicOperations.AddTagAsync<TModel>(tag, outageChecks, serializationType);
    }

    public Task<bool> DeleteAsync(Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.DeleteAsync<TModel>(id, outageChecks, serializationType);
    }

    public Task<bool> DeleteAsync(TModel? model, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        // A null model resolves to true without any request being sent, because the core returns
        // early.
        return BasicOperations.DeleteAsync(model, outageChecks, serializationType);
    }

    public Task<bool> DoesTagExistAsync(Guid itemId, string tag, Guid typeId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.DoesTagExistAsync<TModel>(itemId, tag, typeId, outageChecks, serializationType);
    }

    public Task<List<TModel>> FindByTagAsync(string tag, Guid typeId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.FindByTagAsync<TModel>(tag, typeId, outageChecks, serializationType);
    }

    public Task<List<TModel>> GetAllAsync(List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.GetAllAsync<TModel>(outageChecks, serializationType);
    }

    /// <summary>
    /// Month, day and year pass through as given, and neither this class nor the core checks the
    /// date, so an invalid day reaches the server.
    /// </summary>
    public Task<List<TModel>> GetAllModelsByCreatedDayAsync(int month, int day, int year, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.GetAllModelsByCreatedDayAsync<TModel>(month, day, year, outageChecks, serializationType);
    }

    public Task<List<EngageTag>> GetAllTagsAsync(List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.GetAllTagsAsync<TModel>(outageChecks, serializationType);
    }

    public Task<TModel?> GetAsync(Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.GetAsync<TModel>(id, outageChecks, serializationType);
    }

    public Task<List<TArchive>> GetRevisionDeletesAsync(List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        // Calls the core's Type-based overload with typeof(TModel), which builds the same URL as
        // the two-type generic form.
        return BasicOperations.GetRevisionDeletesAsync<TArchive>(typeof(TModel), outageChecks, serializationType);
    }

    public Task<List<TArchive>> GetRevisionHistoryAsync(Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.GetRevisionHistoryAsync<TArchive, TModel>(id, outageChecks, serializationType);
    }

    public Task<List<EngageTag>> GetTagsForItemAsync(Guid itemId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.GetTagsForItemAsync<TModel>(itemId, outageChecks, serializationType);
    }

    public Task<bool> RemoveTagAsync(Guid tagToDeleteId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        return BasicOperations.RemoveTagAsync<TModel>(tagToDeleteId, outageChecks, serializationType);
    }
}
