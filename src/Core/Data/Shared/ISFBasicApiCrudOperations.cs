/*
 * Declares a generic contract of asynchronous create, read, delete, tag and revision operations
 * over models of type TModel, with archived revisions returned as TArchive. Every member ends with
 * the same two optional parameters, a list of planned outage features and a serialization type,
 * which default to null and NotSet so callers can leave both out. Tag members use EngageTag
 * objects and are keyed either by a tag string plus a type id, or by item and tag ids.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// TModel must implement IGloballyUnique; TArchive has no constraint and appears only in the
    /// return lists of the revision members.
    /// </summary>
    public interface ISFBasicApiCrudOperations<TModel, TArchive>  where TModel : IGloballyUnique
    {
        Task<TModel> AddOrUpdateAsync(TModel model, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<EngageTag> AddTagAsync(EngageTag tag, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<bool> DeleteAsync(Guid id, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        /// <summary>
        /// Overload of the Guid-based delete that takes the model itself; both overloads report the
        /// outcome as a bool.
        /// </summary>
        Task<bool> DeleteAsync(TModel model, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<List<TModel>> FindByTagAsync(string tag, Guid typeId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<List<TModel>> GetAllAsync(List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        /// <summary>
        /// The date parts come as three separate ints in month, day, year order rather than as one
        /// DateTime, so argument order matters.
        /// </summary>
        Task<List<TModel>> GetAllModelsByCreatedDayAsync(int month, int day, int year, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<List<EngageTag>> GetAllTagsAsync(List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<TModel> GetAsync(Guid id, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<List<TArchive>> GetRevisionDeletesAsync(List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<List<TArchive>> GetRevisionHistoryAsync(Guid id, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<List<EngageTag>> GetTagsForItemAsync(Guid itemId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);
        Task<bool> RemoveTagAsync(Guid tagToDeleteId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);

        Task<bool> DoesTagExistAsync(Guid itemId, string tag, Guid typeId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet);

    }
}
