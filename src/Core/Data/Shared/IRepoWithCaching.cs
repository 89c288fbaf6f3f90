#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// Models must carry a unique id and a version so that cached entries can be found by id.
    /// </summary>
    public interface IRepoWithCaching<TModel> : IRepoWithCaching, IFilterableDataRepository<TModel> where TModel : IGloballyUnique, IVersionable
    {
        Task<TModel> GetAsync(Guid id, bool shouldUseCacheForIndividualGet);
        List<TModel> GetCachedModels();

        Task<OperationResult<TModel>> DeleteAsync(TModel model);

        //This removes the cached item from the repo cache
        Task<TModel> RemoveCacheItem(Guid id);

        //This removes the cached item and then finds it again and replaces with what it just found
        Task<TModel> UpdateCacheItem(Guid id);
        //This removes the existing cached item (if any) and then caches the model that is passed in
        Task<TModel> UpdateCacheItem(TModel model);
    }

    public interface IRepoWithCaching : IDataObjectReader, ICacheControl, IDataCache
    {
        Task<object> GetObjectAsync(Guid id, bool shouldUseCacheForIndividualGet);
    }

    public interface ICacheControl
    {
        bool IsCacheOn { get; set; }
        TimeSpan CacheDuration { get; set; }
        /// <summary>
        /// When the last full load ran; read-only, so only the implementation can move it forward.
        /// </summary>
        DateTimeOffset LastGetAll { get; }

        //for those caches that get updated when there is a cache miss on individual requests, if we are in a situation where
        //there are multiple requests hitting the system for the same model it's possible that all the requests result in a cache miss
        //and all the requests make a call to the data provider system to get the data. This is most often the case when there is a small 
        //enough delay between those subsequent calls so that a response isn't returned and placed in the cache before the next call comes in
        //The goal with the delay is to make at least a small wait before making another trip to the provider
        bool ShouldPrimeCacheOnIndividualCacheMiss { get; set; }
        /// <summary>
        /// The wait applied before another provider call after an individual cache miss; it matters
        /// only when ShouldPrimeCacheOnIndividualCacheMiss is true.
        /// </summary>
        TimeSpan IndividualCacheMissSubsequentAttemptDelay { get; set; }
    }
}
