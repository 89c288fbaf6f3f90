/*
 * Wraps an IDataReader<TModel> in an in-memory cache keyed by each model's Id and refreshes the
 * whole set from the base reader once the last full load is older than CacheDuration. Caching
 * applies only while IsCacheOn is true and CacheDuration is nonzero, and a change through either
 * setter that leaves caching off, or that switches it on, empties the cache. A single get reads
 * the cache only when asked to. Otherwise it falls back to the base reader, stores any hit, and
 * remembers misses for a short delay so that repeated lookups of a missing id skip the base
 * reader. GetCachedModels, GetCachedObjects and RemoveCacheItem hand out the stored instances
 * themselves, and UpdateCacheItem stores the caller's instance without copying it.
 */
namespace Engage.Core.Data.Shared
{
    using Force.DeepCloner;
    using System.Collections.Concurrent;

    /// <summary>
    /// Time-limited cache over a data reader; GetAllAsync and single items, fetched or cached, are
    /// returned as deep copies.
    /// </summary>
    public class CachedDataReaderWithCloning<TModel> : IDataReader<TModel>, IDataObjectReader, IDataCache<TModel>, IDataCache, ICacheControl where TModel : IGloballyUnique
    {
        /// <summary>
        /// Pairs a stored model with the time it was fetched; GetAsync compares that time with
        /// CacheDuration to decide whether a single entry has expired.
        /// </summary>
        internal class CachedModel
        {
            internal TModel Model { get; set; }
            internal DateTimeOffset RetrievalDate { get; set; }
        }
        private IDataReader<TModel> BaseReader { get; set; }
        
        private TimeSpan BackingCacheDuration { get; set; }
        /// <summary>
        /// The setter goes through SetIsCacheOn, which clears the cache whenever caching is off
        /// before or after the change.
        /// </summary>
        public bool IsCacheOn
        {
            get { return BackingIsCacheOn; }
            set { SetIsCacheOn(value); }
        }
        /// <summary>
        /// The setter goes through SetCacheDuration; TimeSpan.Zero turns caching off just as
        /// IsCacheOn = false does.
        /// </summary>
        public TimeSpan CacheDuration
        {
            get { return BackingCacheDuration; }
            set { SetCacheDuration(value); }
        }

        /// <summary>
        /// MinValue after ClearCache, which makes IsCacheOutdated true, so the next cached
        /// GetAllAsync reloads everything.
        /// </summary>
        public DateTimeOffset LastGetAll { get; private set; }
        public bool DefaultShouldUseCacheForIndividualGet { get; set; }

        public CachedDataReaderWithCloning(IDataReader<TModel> baseReader, bool defaultShouldUseCacheForIndividualGet = false) : this(baseReader, TimeSpan.FromMinutes(10), true, defaultShouldUseCacheForIndividualGet) {}

        private bool BackingIsCacheOn { get; set; } = true;
        private ConcurrentDictionary<Guid, CachedModel> Cache = new ConcurrentDictionary<Guid, CachedModel>();
        /// <summary>
        /// Time of the last base-reader miss for each id; only ClearCache removes these entries.
        /// </summary>
        private ConcurrentDictionary<Guid, DateTimeOffset> IndividualGetMisses = new ConcurrentDictionary<Guid, DateTimeOffset>();
        /// <summary>
        /// Example: with the one-second default, a miss at time T makes lookups of that id return
        /// default at once until T plus one second.
        /// </summary>
        public TimeSpan IndividualCacheMissSubsequentAttemptDelay { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// CacheDuration is assigned before IsCacheOn and both go through their setters, so the
        /// cache starts empty; with a zero duration, caching stays off whatever isCacheOn says.
        /// </summary>
        public CachedDataReaderWithCloning(IDataReader<TModel> baseReader, TimeSpan cacheDuration, bool isCacheOn = true, bool defaultShouldUseCacheForIndividualGet = false)
        {
            this.BaseReader = baseReader;
            this.CacheDuration = cacheDuration;
            this.IsCacheOn = isCacheOn;
            this.DefaultShouldUseCacheForIndividualGet = defaultShouldUseCacheForIndividualGet;
        }
        public void ClearCache()
        {
            Cache.Clear();
            IndividualGetMisses.Clear();
            this.LastGetAll = DateTimeOffset.MinValue;
        }
        /// <summary>
        /// Entries added by single gets or UpdateCacheItem stay until the next reload. Without
        /// caching, the base reader's result is returned directly, without copies.
        /// </summary>
        public async Task<IEnumerable<TModel>> GetAllAsync()
        {
            if (UseCache)
            {
                if (IsCacheOutdated)
                {
                    // Clearing first drops models the base reader no longer returns, which
                    // LoadCache alone would keep; it also forgets all recorded misses.
                    ClearCache();
                    await LoadCache();
                }
                // The order follows the dictionary, not the order in which the base reader
                // returned the items.
                return Cache.Select(m => m.Value.Model.DeepClone()).ToList();
            }
            return await BaseReader.GetAllAsync();
        }
        /// <summary>
        /// Use DefaultShouldUseCacheForIndividualGet to decide if should attepmt to use cache or not
        /// </summary>
        /// <param name="id"></param> 
        /// <returns></returns>
        public async Task<TModel?> GetAsync(Guid id)
        {
            return await GetAsync(id, DefaultShouldUseCacheForIndividualGet);
        }

        /// <summary>
        /// Use this to control if should attepmt to use cache or not for this call
        /// </summary>
        /// <param name="id"></param>
        /// <param name="shouldUseCacheForIndividualGet"></param>
        /// <returns></returns>
        public async Task<TModel?> GetAsync(Guid id, bool shouldUseCacheForIndividualGet)
        {
            try
            {
                if (UseCache)
                {

                    bool cachedModelFound = false;
                    
                    CachedModel? cacheValue = null;
                    /// the outcome will be that if DefaultShouldUseCacheForIndividualGet is false, we havent 
                    /// actually loaded the cache so should blow past this
                    if (shouldUseCacheForIndividualGet)
                    {
                        cachedModelFound = Cache.TryGetValue(id, out cacheValue);

                        if (cachedModelFound)
                        {
                            var retrievalDate = cacheValue?.RetrievalDate ?? DateTimeOffset.MinValue;
                            // An entry counts only if it was fetched within CacheDuration; with
                            // ten minutes, an entry retrieved eleven minutes ago is treated as
                            // missing and fetched again.
                            if (retrievalDate.Add(CacheDuration) < DateTimeOffset.Now)
                            {
                                cachedModelFound = false;
                            }
                        }
                    }


                    if (cachedModelFound && cacheValue != null)
                    {
                        // A cache hit returns a copy, so caller changes do not reach the cache.
                        return cacheValue.Model.DeepClone();
                    }
                    else
                    {
                        /// only some applications are built to ensure the full cache is always loaded
                        /// if so they should set ShouldPrimeCacheOnIndividualCacheMiss = true
                        if (ShouldPrimeCacheOnIndividualCacheMiss && IsCacheOutdated)
                        {
                            // After this reload the id is either cached or reported missing, with
                            // no base-reader lookup of the id and no recorded miss; the copies
                            // GetAllAsync returns are discarded.
                            await GetAllAsync();
                            /// if the cache was outdated, it be primed next pass and exit the if, 
                            /// otherwise we would be here, trying to do the get all over and over
                            cachedModelFound = Cache.TryGetValue(id, out cacheValue);
                            if (cachedModelFound && cacheValue != null)
                            {
                                return cacheValue.Model.DeepClone();
                            }
                            return default(TModel);
                        }

                        // A recent miss for this id returns default without calling the base
                        // reader.
                        if (IndividualGetMisses.TryGetValue(id, out var lastMiss) && lastMiss.Add(IndividualCacheMissSubsequentAttemptDelay) > DateTimeOffset.Now)
                        {
                            return default(TModel);
                        }
                        // Only a non-null result is stored, keyed by the model's own Id rather
                        // than by the requested id.
                        var model = await BaseReader.GetAsync(id);
                        if (model != null)
                        {
                            cacheValue = new CachedModel()
                            {
                                Model = model,
                                RetrievalDate = DateTimeOffset.Now
                            };
                            Cache.AddOrUpdate(model.Id, m => cacheValue, (id, old) => cacheValue);

                            // The caller gets a copy, while the cache keeps the instance returned
                            // by the base reader.
                            return model.DeepClone();
                        }
                        else
                        {
                            // Records or refreshes the miss time, which restarts the delay window
                            // for this id.
                            IndividualGetMisses.AddOrUpdate(id, DateTimeOffset.Now, (key, val) => DateTimeOffset.Now);
                        }
                        return default(TModel);
                    }
                }
                else
                {
                    // Without caching, the result is neither stored nor copied.
                    return await BaseReader.GetAsync(id);
                }
            }
            catch (Exception)
            {
                throw;
            }

        }
        /// <summary>
        /// Non-generic access for IDataObjectReader, with the same cache rules as GetAsync.
        /// </summary>
        public async Task<object?> GetObjectAsync(Guid id)
        {
            return await GetAsync(id);
        }

        public async Task<object?> GetObjectAsync(Guid id, bool shouldUseCacheForIndividualGet)
        {
            return await GetAsync(id, shouldUseCacheForIndividualGet);
        }

        /// <summary>
        /// Adds or replaces one entry per item and never removes entries missing from the result;
        /// it does nothing when caching is off.
        /// </summary>
        public async Task LoadCache()
        {
            if (UseCache)
            {
                var all = await BaseReader.GetAllAsync();
                // Set before the loop so that every entry of this load carries the same retrieval
                // time.
                this.LastGetAll = DateTimeOffset.Now;
                foreach (var item in all)
                {
                    CachedModel cacheValue = new CachedModel()
                    {
                        Model = item,
                        RetrievalDate = LastGetAll
                    };
                    Cache.AddOrUpdate(item.Id, m => cacheValue, (id, old) => cacheValue);
                }
            }
        }
        /// <summary>
        /// Switching caching on starts with an empty cache. A change between two nonzero durations
        /// while caching is on keeps the entries, which are then judged against the new duration.
        /// </summary>
        private void SetCacheDuration(TimeSpan cacheDuration)
        {
            var initialUse = UseCache;
            BackingCacheDuration = cacheDuration;
            if (UseCache == false || initialUse == false)
            {
                ClearCache();
            }
        }
        /// <summary>
        /// Clears on the same rule as SetCacheDuration, comparing UseCache before and after the
        /// change.
        /// </summary>
        private void SetIsCacheOn(bool isCacheOn)
        {
            var initialUse = UseCache;
            BackingIsCacheOn = isCacheOn;
            if (UseCache == false || initialUse == false)
            {
                ClearCache();
            }
        }

        private bool UseCache
        {
            get
            {
                return IsCacheOn && CacheDuration != TimeSpan.Zero;
            }
        }
        /// <summary>
        /// Returns the stored instances rather than copies, so changes made to them reach the
        /// cache.
        /// </summary>
        public List<TModel?> GetCachedModels()
        {
            return Cache.Values.Select(m => m.Model).ToList();
        }

        public List<object?> GetCachedObjects()
        {
            return Cache.Values.Select(m => (object)m.Model).ToList();
        }

        /// <summary>
        /// When true, a single-get miss while the cache is outdated triggers a full reload instead
        /// of a base-reader lookup of that id.
        /// </summary>
        public bool ShouldPrimeCacheOnIndividualCacheMiss { get; set; }

        /// <summary>
        /// With a ten-minute duration, a load nine minutes ago is fresh and one eleven minutes ago
        /// is outdated.
        /// </summary>
        private bool IsCacheOutdated
        {
            get
            {
                return LastGetAll.Add(CacheDuration) < DateTimeOffset.Now;
            }
        }

        /// <summary>
        /// Returns copies when caching is in use and the base reader's items otherwise.
        /// </summary>
        public async Task<IEnumerable<object?>> GetAllObjectsAsync()
        {
            return (await GetAllAsync()).Cast<object>();
        }
        
        /// <summary>
        /// Replaces any entry with the same Id and stamps it with the current time; it does nothing
        /// when caching is off.
        /// </summary>
        public async Task UpdateCacheItem(TModel model)
        {
            await Task.CompletedTask;
            if (UseCache && model != null)
            {
                var cacheValue = new CachedModel()
                {
                    Model = model,
                    RetrievalDate = DateTimeOffset.Now
                };

                Cache.AddOrUpdate(model.Id, m => cacheValue, (id, old) => cacheValue);
            }
        }
        /// <summary>
        /// Works whether or not caching is on and leaves LastGetAll unchanged, so the next full
        /// reload brings back an item that the base reader still returns.
        /// </summary>
        public async Task<TModel?> RemoveCacheItem(Guid id)
        {
            await Task.CompletedTask;
            if (Cache.TryRemove(id, out var cachedModel) && cachedModel != null)
            {
                return cachedModel.Model;
            }
            return default(TModel);
        }
    }
}
