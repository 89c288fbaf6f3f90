/*
 * Combines a reader, a writer and a deleter into one repository in which reads go through a
 * CachedDataReaderWithCloning while writes and deletes go straight to their uncached
 * collaborators. After each write or delete the cache is brought back in line. A successful write
 * polls the cache until it holds a version at least as new as the one written. A successful delete
 * evicts the entry. Filtering and paging run in memory over the full set returned by GetAllAsync.
 * Every cache setting exposed here is a pass-through to the cached reader, so it is the single
 * holder of cache state.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// TModel must supply an Id and a Version. The Version is compared in AddOrUpdateAsync to
    /// decide whether the cached copy has caught up with a write.
    /// </summary>
    public class RepoWithCaching<TModel> : IRepoWithCaching<TModel>
    where TModel : IGloballyUnique, IVersionable
    {
        #region Properties

        /// <summary>
        /// Reads through to the API, and caches the results.
        /// </summary>
        private CachedDataReaderWithCloning<TModel> CachedReader { get; set; }

        /// <summary>
        /// Does not cache results.
        /// </summary>
        private IDataWriter<TModel> Writer { get; set; }

        /// <summary>
        /// Does not cache results.
        /// </summary>
        private IDataDeleter<TModel> Deleter { get; set; }

        /// <summary>
        /// These properties store nothing on the repository. Each get and set reads or changes the
        /// cached reader, so a change affects the next read at once.
        /// </summary>
        public bool IsCacheOn
        {
            get
            {
                return this.CachedReader.IsCacheOn;
            }
            set
            {
                this.CachedReader.IsCacheOn = value;
            }
        }
        public TimeSpan CacheDuration
        {
            get
            {
                return this.CachedReader.CacheDuration;
            }
            set
            {
                this.CachedReader.CacheDuration = value;
            }
        }
        public DateTimeOffset LastGetAll
        {
            get
            {
                return this.CachedReader.LastGetAll;
            }
        }

        public bool DefaultShouldUseCacheForIndividualGet
        {
            get
            {
                return this.CachedReader.DefaultShouldUseCacheForIndividualGet;
            }

            set
            {
                this.CachedReader.DefaultShouldUseCacheForIndividualGet = value;
            }
        }
        public bool ShouldPrimeCacheOnIndividualCacheMiss
        {
            get
            {
                return this.CachedReader.ShouldPrimeCacheOnIndividualCacheMiss;
            }

            set
            {
                this.CachedReader.ShouldPrimeCacheOnIndividualCacheMiss = value;
            }
        }
        public TimeSpan IndividualCacheMissSubsequentAttemptDelay
        {
            get
            {
                return this.CachedReader.IndividualCacheMissSubsequentAttemptDelay;
            }

            set
            {
                this.CachedReader.IndividualCacheMissSubsequentAttemptDelay = value;
            }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Chains to the main constructor with a ten-minute cache duration.
        /// </summary>
        public RepoWithCaching(IDataReader<TModel> reader, IDataWriter<TModel> writer, IDataDeleter<TModel> deleter,
                               bool defaultShouldUseCacheForIndividualGet = false)
            : this(reader, writer, deleter, TimeSpan.FromMinutes(10), defaultShouldUseCacheForIndividualGet)
        {
        }
        public RepoWithCaching(IDataReader<TModel> reader, IDataWriter<TModel> writer, IDataDeleter<TModel> deleter, TimeSpan cacheDuration,
                               bool defaultShouldUseCacheForIndividualGet = false)
        {
            // Only the reader is wrapped in the cache. The writer and deleter are kept as given,
            // which is why the write and delete methods below have to reconcile the cache
            // themselves.
            this.CachedReader = new CachedDataReaderWithCloning<TModel>(reader, cacheDuration, true,
                                                                        defaultShouldUseCacheForIndividualGet);
            this.Writer = writer;
            this.Deleter = deleter;
        }

        #endregion
        #region IDataReader

        public Task<IEnumerable<TModel>> GetAllAsync()
        {
            return this.CachedReader.GetAllAsync();
        }
        public Task<IEnumerable<object>> GetAllObjectsAsync()
        {
            return this.CachedReader.GetAllObjectsAsync();
        }

        public Task<TModel> GetAsync(Guid id)
        {
            // Reads DefaultShouldUseCacheForIndividualGet at call time, so changing that property
            // alters how later calls to this overload behave.
            return this.CachedReader.GetAsync(id, this.DefaultShouldUseCacheForIndividualGet);
        }
        public Task<TModel?> GetAsync(Guid id, bool shouldUseCacheForIndividualGet)
        {
            return this.CachedReader.GetAsync(id, shouldUseCacheForIndividualGet);
        }
        public Task<object?> GetObjectAsync(Guid id)
        {
            return this.CachedReader.GetObjectAsync(id);
        }
        public Task<object?> GetObjectAsync(Guid id, bool shouldUseCacheForIndividualGet)
        {
            return this.CachedReader.GetObjectAsync(id, shouldUseCacheForIndividualGet);
        }

        #endregion
        #region IDataWriter

        /// <summary>
        /// A write reaches the cache only through the reader, so this method checks the cached
        /// reader to confirm it serves the written version before returning.
        /// </summary>
        public async Task<OperationResult<TModel>> AddOrUpdateAsync(TModel model)
        {
            var result = await this.Writer.AddOrUpdateAsync(model);
            // A failed write is returned as is, and the cache is neither polled nor cleared.
            if (!result.IsSuccess)
                return result;
            var isUpToDate = false;
            // Up to 30 checks with a 100 ms wait after each miss. That gives roughly three seconds
            // before giving up. For example, if the cache catches up on the fourth check, about
            // 300 ms of waiting has passed.
            for (int i = 0, attempts = 30; i < attempts && !isUpToDate; i++)
            {
                // Passing false asks the cached reader not to use its cache for this individual
                // get.
                var cacheResult = await this.CachedReader.GetAsync(model.Id, false);
                if (cacheResult != null && cacheResult.Version >= model.Version)
                {
                    //We're good.
                    isUpToDate = true;
                    // Replaces the writer's returned model with the copy the cache now serves, so
                    // the caller sees what later reads will return.
                    result.Model = cacheResult;
                }
                else if (i < attempts)
                    //Still bad, wait for a bit.
                    await Task.Delay(100);
            }
            // When the version never catches up, the whole cache is dropped so that later reads
            // cannot keep returning the stale entry.
            if (!isUpToDate)
            {
                //Something is wrong.  Clear the cache.
                this.CachedReader.ClearCache();
            }
            return result;
        }

        #endregion
        #region IDataDeleter

        public async Task<OperationResult<TModel>> DeleteAsync(Guid id)
        {
            var result = await this.Deleter.DeleteAsync(id);
            // The entry is evicted only after a successful delete. A failed delete leaves the
            // cache untouched.
            if (result.IsSuccess)
            {
                await this.CachedReader.RemoveCacheItem(id);
            }
            return result;
        }
        public async Task<OperationResult<TModel>> DeleteAsync(TModel model)
        {
            // A null model is reported as a successful no-op, with a null Model, and the deleter
            // is never called.
            return model != null ? await this.DeleteAsync(model.Id) : new OperationResult<TModel> { IsSuccess = true, Model = model };
        }

        #endregion

        #region IDataFilter<TModel>

        /// <summary>
        /// Filtering happens in memory over the complete model set that the cached reader returns,
        /// so a predicate is never sent to the data source. A null predicate returns everything.
        /// </summary>
        public async Task<IEnumerable<TModel>> GetFilteredAsync(Expression<Func<TModel, bool>>? predicate)
        {
            var resolvedModels = await this.CachedReader.GetAllAsync();

            if (predicate == null)
            {
                return resolvedModels;
            }
            // The expression is compiled again on every call.
            var expr = predicate.Compile();
            return resolvedModels.Where(expr);
        }

        #endregion

        #region IDataFilter

        public async Task<PageResult<TModel>> GetPageAsync(Expression<Func<TModel, bool>>? predicate = null, IEnumerable<OrderingConfiguration<TModel>>? orderBy = null, int pageSize = 0, int pageNumber = 0)
        {
            if (predicate == null)
            {
                // A missing predicate becomes a match-all filter, so GetFilteredAsync returns the
                // whole set.
                predicate = (m => true);
            }
            // ToList copies the caller's orderings, so the default added below never changes their
            // sequence. When no ordering is given, sorting by Id keeps the page order stable
            // between calls.
            var processedOrderBy = orderBy?.ToList() ?? new List<OrderingConfiguration<TModel>>();
            if (!processedOrderBy.Any())
            {
                processedOrderBy.Add(new OrderingConfiguration<TModel>()
                {
                    Expression = m => m.Id,
                });
            }
            var results = (await this.GetFilteredAsync(predicate)).OrderBy(processedOrderBy);
            // Page numbers start at 1, and 0 is treated as 1. For example, pageNumber 3 with
            // pageSize 20 skips 40 items, and both 0 and 1 skip none.
            var skip = (Math.Max(pageNumber - 1, 0)) * pageSize;
            var skipped = results.Skip(skip);
            var paged = skipped.Take(pageSize);
            // Checks whether anything exists beyond the current page. With the default pageSize of
            // 0 the page is empty, and this is true whenever any item matched.
            var hasMoreResults = skipped.Skip(pageSize).Any();
            return new PageResult<TModel>
            {
                Results = paged.ToList(),
                PageNumber = pageNumber,
                PageSize = pageSize,
                HasMoreResults = hasMoreResults,
            };
        }

        #endregion

        #region Caching

        public Task<TModel?> RemoveCacheItem(Guid id)
        {
            return this.CachedReader.RemoveCacheItem(id);
        }

        public async Task<TModel?> UpdateCacheItem(Guid id)
        {
            // Evicting first means the read below cannot be answered from the old entry.
            await RemoveCacheItem(id);
            // Reads with the individual-get cache flag off. The returned value is the model as the
            // reader now provides it.
            return await this.GetAsync(id, false);
        }
        public async Task<TModel?> UpdateCacheItem(TModel model)
        {
            // Removes the old entry before handing the given model to the cached reader, so the
            // cached copy is the one supplied. The same instance is returned unchanged.
            await RemoveCacheItem(model.Id);
            await this.CachedReader.UpdateCacheItem(model);
            return model;
        }

        public List<TModel> GetCachedModels()
        {
            return this.CachedReader.GetCachedModels();
        }

        public List<object> GetCachedObjects()
        {
            return this.CachedReader.GetCachedObjects();
        }

        #endregion

        #region ICacheControl

        /// <summary>
        /// Clears the cache, reloads every time.
        /// </summary>
        public void ClearCache()
        {
            this.CachedReader.ClearCache();
        }

        /// <summary>
        /// Clears the cache and reloads the entire cache.
        /// NOTE: Do not await this!
        /// </summary>
        /// <returns></returns>
        public Task LoadCache()
        {
            return this.CachedReader.LoadCache();
        }

        #endregion

    }
}
