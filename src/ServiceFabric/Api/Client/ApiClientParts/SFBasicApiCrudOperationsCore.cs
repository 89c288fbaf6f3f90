/*
 * Builds and sends the generic CRUD, tag and revision requests for any model type. Each method
 * forms a route from the model type's short name, such as {ApiRoot}/api/SFUser?id=... for TModel =
 * SFUser. It lets Core append the serialization choice and hands the URL to Core's GET, POST or
 * DELETE helper. Methods that return lists swap a null response for an empty list, while
 * single-item reads may still return null. The serialization type is passed on as given, None
 * included.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Engage.Core.Data.Shared;
using Newtonsoft.Json;

namespace Engage.ServiceFabric.Api.Client.ApiClientParts;

public class SFBasicApiCrudOperationsCore
{
    public SFApiCore Core { get; private set; }

    public SFBasicApiCrudOperationsCore(SFApiCore core)
    {
        Core = core;
    }

    public async Task<TModel?> AddOrUpdateAsync<TModel>(TModel model, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None) where TModel : IGloballyUnique
    {
        // Type.Name leaves out the namespace, so two model classes with the same name in different
        // namespaces map to the same route.
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}";

        // None is not replaced with Json here, unlike in ApxSFUserClient, so the core receives
        // None unchanged.
        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecutePost<TModel>(url, model, outageChecks, serializationType, false);
    }

    public async Task<EngageTag?> AddTagAsync<TModel>(EngageTag tag, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/AddTag";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecutePost<EngageTag>(url, tag, outageChecks, serializationType, false);
    }

    public async Task<bool> DeleteAsync<TModel>(Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        // The Guid prints in its default hyphenated hex form, which needs no URL encoding.
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}?id={id}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteDelete<bool>(url, outageChecks, serializationType, false);
    }

    public async Task<bool> DeleteAsync<TModel>(TModel? model, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None) where TModel : IGloballyUnique
    {
        // A null model has nothing to delete, so true is returned without a request; the Guid
        // overload above has no such shortcut.
        if (model == null)
            return true;

        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}?id={model.Id}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteDelete<bool>(url, outageChecks, serializationType, false);
    }

    public async Task<bool> DoesTagExistAsync<TModel>(Guid itemId, string tag, Guid typeId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        // Only the free-text tag is URL-encoded; a tag such as a&b would otherwise split the query
        // string into an extra parameter.
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/TagExists?itemId={itemId}&tag={HttpUtility.UrlEncode(tag)}&typeId={typeId}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<bool>(url, outageChecks, serializationType, true);
    }

    public async Task<List<TModel>> FindByTagAsync<TModel>(string tag, Guid typeId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/FindByTag?tag={HttpUtility.UrlEncode(tag)}&typeId={typeId}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        // The core may hand back null for a list response; the ?? turns that into a new empty
        // list, so callers can enumerate without a null check.
        return await Core.ExecuteGet<List<TModel>>(url, outageChecks, serializationType, true) ?? new List<TModel>();
    }

    public async Task<List<TModel>> GetAllAsync<TModel>(List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/ListAll";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<List<TModel>>(url, outageChecks, serializationType, true) ?? new List<TModel>();
    }

    public async Task<List<TModel>> GetAllModelsByCreatedDayAsync<TModel>(int month, int day, int year, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        // The values go out as plain integers in month, day, year order with no range check, so
        // month 13 is sent unchanged.
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/GetAllByCreatedDay?month={month}&day={day}&year={year}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<List<TModel>>(url, outageChecks, serializationType, true) ?? new List<TModel>();
    }

    public async Task<List<EngageTag>> GetAllTagsAsync<TModel>(List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/ListAllTags";
            
        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<List<EngageTag>>(url, outageChecks, serializationType, true) ?? new List<EngageTag>();
    }
        
    public async Task<TModel?> GetAsync<TModel>(Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None) where TModel : IGloballyUnique
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}?id={id}";
            
        url = Core.ApplySerializationToUrl(url, serializationType);

        // Single-model reads pass false as the last flag, while list reads and the tag check pass
        // true; the core decides what the flag does.
        return await Core.ExecuteGet<TModel>(url, outageChecks, serializationType, false);
    }

    /// <summary>
    /// Both two-type forms only feed typeof(TModel) into the Type-based overloads, which serve
    /// callers that hold a runtime Type instead of a generic model type.
    /// </summary>
    public Task<List<TArchive>> GetRevisionDeletesAsync<TArchive, TModel>(List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None) where TModel : IGloballyUnique
    {
        return GetRevisionDeletesAsync<TArchive>(typeof(TModel), outageChecks, serializationType);
    }

    public async Task<List<TArchive>> GetRevisionDeletesAsync<TArchive>(Type modelType, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None) 
    {
        // The route uses modelType.Name, the same short name the generic methods use, so both
        // forms reach one endpoint.
        var url = $"{Core.ApiRoot}/api/{modelType.Name}/GetRevisionDeletes";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<List<TArchive>>(url, outageChecks, serializationType, true) ?? new List<TArchive>();
    }

    public Task<List<TArchive>> GetRevisionHistoryAsync<TArchive, TModel>(Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None) where TModel : IGloballyUnique
    {
        return GetRevisionHistoryAsync<TArchive>(typeof(TModel), id, outageChecks, serializationType);
    }

    public async Task<List<TArchive>> GetRevisionHistoryAsync<TArchive>(Type modelType, Guid id, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{modelType.Name}/GetRevisionHistory?id={id}";
            
        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<List<TArchive>>(url, outageChecks, serializationType, true) ?? new List<TArchive>();
    }

    public async Task<List<EngageTag>> GetTagsForItemAsync<TModel>(Guid itemId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/GetTagsForItem?itemId={itemId}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        return await Core.ExecuteGet<List<EngageTag>>(url, outageChecks, serializationType, true) ?? new List<EngageTag>();
    }

    public async Task<bool> RemoveTagAsync<TModel>(Guid tagToDeleteId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
    {
        var url = $"{Core.ApiRoot}/api/{typeof(TModel).Name}/RemoveTag?tagToDeleteId={tagToDeleteId}";

        url = Core.ApplySerializationToUrl(url, serializationType);

        // The endpoint is called with POST and an empty string as the body; the tag id travels
        // only in the query string.
        return await Core.ExecutePost<bool>(url, string.Empty, outageChecks, serializationType, false);
    }
}
