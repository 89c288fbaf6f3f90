/*
 * Keeps one caching repository per model type in a shared static map and routes typed data calls
 * to it. Every generic call goes through GetOrCreateRepo, so the first use of a model type builds
 * a RepoWithCaching over the SFApi reader, writer and deleter parts, with a ten-minute cache, and
 * registers it with DataReaders. Lookups by runtime Type never create a repository: for a type not
 * yet set up they return null or do nothing. The bulk cache switches reach only repositories
 * already in the map, so types set up later keep their own settings.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Engage.Core.Data.Shared;

public static class SFRepos
{
    /// <summary>
    /// Like each typed call here, this first builds and registers the repository for TModel if none
    /// exists, so even a write can trigger setup.
    /// </summary>
    public static Task<OperationResult<TModel>> AddOrUpdateAsync<TModel>(TModel model) where TModel : IGloballyUnique, IVersionable
    {
        return GetOrCreateRepo<TModel>().AddOrUpdateAsync(model);
    }

    public static Task<OperationResult<TModel>> DeleteAsync<TModel>(System.Guid id) where TModel : IGloballyUnique, IVersionable
    {
        return GetOrCreateRepo<TModel>().DeleteAsync(id);
    }

    public static Task<OperationResult<TModel>> DeleteAsync<TModel>(TModel model) where TModel : IGloballyUnique, IVersionable
    {
        return GetOrCreateRepo<TModel>().DeleteAsync(model);
    }

    public static async Task<List<TModel>> GetAllAsync<TModel>() where TModel : IGloballyUnique, IVersionable
    {
        // ToList copies the repository's sequence into a new List, so adding or removing items in
        // the result does not change what the repository returned.
        return (await GetOrCreateRepo<TModel>().GetAllAsync()).ToList();
    }

    public static Task<TModel> GetAsync<TModel>(System.Guid id, bool shouldUseCacheForIndividualGet = false) where TModel : IGloballyUnique, IVersionable
    {
        return GetOrCreateRepo<TModel>().GetAsync(id, shouldUseCacheForIndividualGet);
    }

    /// <summary>
    /// Non-generic lookup by runtime type. It does not auto-create a repository, so a type never
    /// set up yields a null reader here, and null is returned.
    /// </summary>
    public static Task<object?> GetObjectAsync(System.Type type, System.Guid id, bool shouldUseCacheForIndividualGet = false)
    {
        var objectReader = GetObjectReader(type);
        return objectReader?.GetObjectAsync(id, shouldUseCacheForIndividualGet) ?? Task.FromResult<object?>(null);
    }

    public static async Task<List<TModel>> GetFilteredAsync<TModel>(System.Linq.Expressions.Expression<System.Func<TModel, bool>> predicate) where TModel : IGloballyUnique, IVersionable
    {
        return (await GetOrCreateRepo<TModel>().GetFilteredAsync(predicate)).ToList();
    }

    public static Task<PageResult<TModel>> GetPageAsync<TModel>(
        System.Linq.Expressions.Expression<System.Func<TModel, bool>>? predicate = null,
        IEnumerable<OrderingConfiguration<TModel>>? orderBy = null,
        int pageSize = 0,
        int pageNumber = 0) where TModel : IGloballyUnique, IVersionable
    {
        return GetOrCreateRepo<TModel>().GetPageAsync(predicate, orderBy, pageSize, pageNumber);
    }

    public static IRepoWithCaching<TModel> SetupRepo<TModel>(bool isCacheOn = true, bool defaultShouldUseCacheForIndividualGet = false) where TModel : IGloballyUnique, IVersionable
    {
        // GetOrCreateRepo relies on this overload, so auto-created repositories get a ten-minute
        // duration, caching on, and cached individual gets off.
        return SetupRepo<TModel>(System.TimeSpan.FromMinutes(10), isCacheOn, defaultShouldUseCacheForIndividualGet);
    }

    /// <summary>
    /// Calling this again for a type already registered only updates the cache settings on the
    /// existing repository. Its cached contents are kept and it is not registered as a data reader
    /// a second time. Setups run one at a time, so a type gets one repository even when first used
    /// by several threads at once.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static IRepoWithCaching<TModel> SetupRepo<TModel>(System.TimeSpan cacheDuration, bool isCacheOn = true, bool defaultShouldUseCacheForIndividualGet = false) where TModel : IGloballyUnique, IVersionable
    {
        // An entry under this type that is not a RepoWithCaching<TModel> fails the pattern match
        // and falls through to building a new repository.
        if (Repos.TryGetValue(typeof(TModel), out var existingValue))
        {
            if (existingValue is RepoWithCaching<TModel> repoWithCaching)
            {
                repoWithCaching.CacheDuration = cacheDuration;
                repoWithCaching.IsCacheOn = isCacheOn;
                repoWithCaching.DefaultShouldUseCacheForIndividualGet = defaultShouldUseCacheForIndividualGet;
                return repoWithCaching;
            }
        }

        // isCacheOn is not a constructor argument, so it is set on the new repository once built.
        var newRepo = new RepoWithCaching<TModel>(new SFApiReader<TModel>(), new SFApiWriter<TModel>(), new SFApiDeleter<TModel>(), cacheDuration, defaultShouldUseCacheForIndividualGet);
        newRepo.IsCacheOn = isCacheOn;
        // The update factory makes the new repository win over any entry already stored under this
        // type, such as one that failed the match above.
        Repos.AddOrUpdate(typeof(TModel), newRepo, (id, oldValue) => newRepo);
        DataReaders.RegisterDataReader(newRepo);

        return newRepo;
    }

    public static IRepoWithCaching<TModel> GetOrCreateRepo<TModel>() where TModel : IGloballyUnique, IVersionable
    {
        return GetRepo<TModel>(true);
    }

    public static IRepoWithCaching<TModel>? GetRepo<TModel>(bool autoSetup) where TModel : IGloballyUnique, IVersionable
    {
        // This read runs outside the lock that SetupRepo takes, so an existing repository comes
        // back without waiting and only a miss goes through the synchronized setup.
        if (Repos.TryGetValue(typeof(TModel), out var existingValue))
        {
            if (existingValue is RepoWithCaching<TModel> repoWithCaching)
            {
                return repoWithCaching;
            }
        }

        // With autoSetup false, a missing or mismatched entry gives null and the map is left
        // untouched.
        if (autoSetup)
        {
            return SetupRepo<TModel>();
        }

        return null;
    }

    /// <summary>
    /// Unlike GetRepo, any stored entry is returned whatever its concrete class, and nothing is
    /// created for a missing type.
    /// </summary>
    public static IRepoWithCaching? GetObjectReader(System.Type type)
    {
        if (Repos.TryGetValue(type, out var value))
        {
            if (value != null)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null only when the type is not registered.
    /// </summary>
    public static ICacheControl? GetCacheControl(System.Type modelType)
    {
        if (Repos.TryGetValue(modelType, out var iCacheControl))
        {
            if (iCacheControl != null)
            {
                return iCacheControl;
            }
        }

        return null;
    }

    public static IDataCache? GetDataCache(System.Type modelType)
    {
        if (Repos.TryGetValue(modelType, out var dataCache))
        {
            if (dataCache != null)
            {
                return dataCache;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets the flag on each repository now in the map; enumerating a ConcurrentDictionary does not
    /// throw if another thread adds a type meanwhile, but that type may or may not be reached.
    /// </summary>
    public static void SetIsCacheOnForAllRepos(bool isCacheOn)
    {
        foreach (var kvp in Repos)
        {
            if (kvp.Value is ICacheControl cacheControl)
            {
                cacheControl.IsCacheOn = isCacheOn;
            }
        }
    }

    public static void SetAllCacheDurations(System.TimeSpan cacheDuration)
    {
        foreach (var kvp in Repos)
        {
            if (kvp.Value is ICacheControl cacheControl)
            {
                cacheControl.CacheDuration = cacheDuration;
            }
        }
    }

    public static void ClearCaches()
    {
        foreach (var kvp in Repos)
        {
            if (kvp.Value is IDataCache dataCache)
            {
                dataCache.ClearCache();
            }
        }
    }

    public static void ClearCache<TModel>() where TModel : IGloballyUnique, IVersionable
    {
        // This goes through GetOrCreateRepo, so clearing a type never used first creates, stores
        // and registers an empty repository; the Type overload below does not.
        GetOrCreateRepo<TModel>().ClearCache();
    }

    public static void ClearCache(System.Type modelType)
    {
        // A type not in the map makes GetDataCache return null, and the clear is skipped.
        GetDataCache(modelType)?.ClearCache();
    }

    /// <summary>
    /// Keyed by the model's Type, with one repository per key; every method here reads or changes
    /// this map.
    /// </summary>
    private static ConcurrentDictionary<System.Type, IRepoWithCaching> Repos { get; set; } = new ConcurrentDictionary<System.Type, IRepoWithCaching>();
}
