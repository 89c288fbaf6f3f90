/*
 * Tests the repository layer: SFApiRepo and its reader, writer and deleter over the API;
 * RepoWithCaching built from those parts; the static SFRepos registry of one repository per type;
 * and CachedDataReaderWithCloning. The cache tests run over CountingReader, an in-memory reader
 * whose call counters show whenever the cache goes to the underlying source. Together they check
 * that callers get copies, that misses are remembered for a delay, and that turning caching off or
 * using a zero duration bypasses the cache. They also check that a miss can prime the whole cache
 * and that paging orders, skips and reports further results.
 */
using Engage.Core.Globals;

namespace Engage.Tests;

public class RepositoryTests
{
    /// <summary>
    /// A reader over a dictionary that counts the calls made to it.
    /// </summary>
    private class CountingReader : IDataReader<SFUser>
    {
        public Dictionary<Guid, SFUser> Models { get; } = new();
        /// <summary>
        /// Counts GetAsync calls; the tests compare it to show which reads the cache forwarded.
        /// </summary>
        public int Gets { get; private set; }
        public int GetAlls { get; private set; }

        public Task<IEnumerable<SFUser>> GetAllAsync()
        {
            GetAlls++;
            // A list copy of the values, so later Add calls do not change a result already handed
            // out.
            return Task.FromResult<IEnumerable<SFUser>>(Models.Values.ToList());
        }

        public Task<SFUser> GetAsync(Guid id)
        {
            Gets++;
            // Unknown ids give null, which the miss tests rely on.
            return Task.FromResult(Models.GetValueOrDefault(id));
        }

        public SFUser Add(string jobTitle = null)
        {
            // Ids are random, so tests that need an order sort by Id instead of relying on
            // insertion order.
            var user = new SFUser { Id = Guid.NewGuid(), JobTitle = jobTitle };
            Models[user.Id] = user;
            return user;
        }
    }

    /// <summary>
    /// A minimal type used only to check that SetupRepo honours isCacheOn: false.
    /// </summary>
    private class UnsetRecord : IGloballyUnique, IVersionable
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    [Fact]
    public async Task ApiRepo_ReadsWritesAndDeletesOverMsgPack()
    {
        var client = StandInHost.Setup();
        // Created without a client, so it relies on what StandInHost.Setup prepared.
        var repo = new SFApiRepo<SFUser>();
        var user = new SFUser { Id = Guid.NewGuid(), JobTitle = "Nurse" };

        Assert.Equal(user.Id, (await repo.AddOrUpdateAsync(user)).Model.Id);
        Assert.Equal("Nurse", (await repo.GetAsync(user.Id)).JobTitle);
        Assert.Contains(await repo.GetAllAsync(), u => u.Id == user.Id);
        Assert.IsType<SFUser>(await repo.GetObjectAsync(user.Id));
        var deleted = await repo.DeleteAsync(user.Id);
        Assert.True(deleted.IsSuccess);
        Assert.Equal("Nurse", deleted.Model.JobTitle);
        // Deleting again still returns a result, with no model.
        Assert.Null((await repo.DeleteAsync(user.Id)).Model);

        var root = Constants.General.RootGuid;
        await client.AddOrUpdateAsync(new SFUser { Id = root });
        await client.AddOrUpdateAsync(new BusinessEntity { Id = root });
        await client.AddOrUpdateAsync(new ChildJourney { Id = root });
        // Records are stored under RootGuid for three types. The SFUser and BusinessEntity readers
        // return null for that id, while ChildJourney returns its record.
        Assert.Null(await repo.GetAsync(root));
        Assert.Null(await new SFApiReader<BusinessEntity>().GetAsync(root));
        Assert.NotNull(await new SFApiReader<ChildJourney>().GetAsync(root));
    }

    [Fact]
    public async Task RepoWithCaching_OverTheApi_ServesTheCacheUntilItWritesOrDeletes()
    {
        var client = StandInHost.Setup();
        var repo = new RepoWithCaching<SFUser>(new SFApiReader<SFUser>(), new SFApiWriter<SFUser>(), new SFApiDeleter<SFUser>(), true);
        var user = new SFUser { Id = Guid.NewGuid(), Version = 1, JobTitle = "A" };
        Assert.Equal("A", (await repo.AddOrUpdateAsync(user)).Model.JobTitle);
        Assert.Contains(await repo.GetAllAsync(), u => u.Id == user.Id);

        // This update goes around the repo, so the repo keeps serving the cached "A" from both Get
        // and GetAll.
        await client.AddOrUpdateAsync(new SFUser { Id = user.Id, Version = 2, JobTitle = "B" });
        Assert.Equal("A", (await repo.GetAsync(user.Id)).JobTitle);
        Assert.Equal("A", (await repo.GetAllAsync()).Single(u => u.Id == user.Id).JobTitle);

        // A write through the repo replaces the cached copy, so reads, filters and pages see "C".
        await repo.AddOrUpdateAsync(new SFUser { Id = user.Id, Version = 3, JobTitle = "C" });
        Assert.Equal("C", (await repo.GetAsync(user.Id)).JobTitle);
        Assert.Equal("C", (await repo.GetFilteredAsync(u => u.Id == user.Id)).Single().JobTitle);
        Assert.Single((await repo.GetPageAsync(u => u.Id == user.Id, pageSize: 10, pageNumber: 1)).Results);

        // Deleting through the repo removes the model from the cache and from the host.
        Assert.True((await repo.DeleteAsync(user)).IsSuccess);
        Assert.DoesNotContain(repo.GetCachedModels(), u => u.Id == user.Id);
        Assert.Null(await client.GetAsync<SFUser>(user.Id));
    }

    [Fact]
    public async Task SFRepos_RegistersOneRepositoryPerType()
    {
        StandInHost.Setup();
        var repo = SFRepos.SetupRepo<UserInviteRecord>(TimeSpan.FromMinutes(5));
        // GetOrCreateRepo returns the instance SetupRepo registered for that type.
        Assert.Same(repo, SFRepos.GetOrCreateRepo<UserInviteRecord>());
        Assert.False(SFRepos.SetupRepo<UnsetRecord>(isCacheOn: false).IsCacheOn);

        var invite = new UserInviteRecord { Id = Guid.NewGuid(), Version = 1 };
        var other = new UserInviteRecord { Id = Guid.NewGuid(), Version = 1 };
        Assert.True((await SFRepos.AddOrUpdateAsync(invite)).IsSuccess);
        await SFRepos.AddOrUpdateAsync(other);
        Assert.Equal(invite.Id, (await SFRepos.GetAsync<UserInviteRecord>(invite.Id)).Id);
        Assert.Contains(await SFRepos.GetAllAsync<UserInviteRecord>(), i => i.Id == invite.Id);
        Assert.Single(await SFRepos.GetFilteredAsync<UserInviteRecord>(i => i.Id == invite.Id));
        Assert.Single((await SFRepos.GetPageAsync<UserInviteRecord>(i => i.Id == other.Id, pageSize: 5)).Results);
        Assert.IsType<UserInviteRecord>(await SFRepos.GetObjectAsync(typeof(UserInviteRecord), invite.Id));
        // Looking up an id under a type it was not stored as gives null.
        Assert.Null(await SFRepos.GetObjectAsync(typeof(ChildJourney), invite.Id));

        // The on/off switch and the durations apply to every registered repo, including the one
        // held here.
        SFRepos.SetIsCacheOnForAllRepos(false);
        Assert.False(SFRepos.GetCacheControl(typeof(UserInviteRecord)).IsCacheOn);
        SFRepos.SetIsCacheOnForAllRepos(true);
        SFRepos.SetAllCacheDurations(TimeSpan.FromMinutes(1));
        Assert.Equal(TimeSpan.FromMinutes(1), repo.CacheDuration);

        // Each clear is preceded by GetAllAsync so the cache has something to empty; all three
        // forms of ClearCache empty it.
        await SFRepos.GetAllAsync<UserInviteRecord>();
        SFRepos.ClearCaches();
        Assert.Empty(repo.GetCachedModels());
        await SFRepos.GetAllAsync<UserInviteRecord>();
        SFRepos.ClearCache<UserInviteRecord>();
        Assert.Empty(repo.GetCachedModels());
        await SFRepos.GetAllAsync<UserInviteRecord>();
        SFRepos.ClearCache(typeof(UserInviteRecord));
        Assert.Empty(repo.GetCachedModels());

        Assert.True((await SFRepos.DeleteAsync<UserInviteRecord>(invite.Id)).IsSuccess);
        // Deleting by model returns the deleted model.
        Assert.Equal(other.Id, (await SFRepos.DeleteAsync(other)).Model.Id);
        Assert.DoesNotContain(await SFRepos.GetAllAsync<UserInviteRecord>(), i => i.Id == invite.Id || i.Id == other.Id);
    }

    [Fact]
    public async Task CachedReader_CopiesFreshFetches_AndCachedHits()
    {
        var reader = new CountingReader();
        var user = reader.Add();
        var cache = new CachedDataReaderWithCloning<SFUser>(reader);

        // With true, repeat reads come from the cache and Gets stays 1. With false, the read at
        // 321 goes to the reader again.
        var fetched = await cache.GetAsync(user.Id, true);
        Assert.NotSame(user, fetched);
        Assert.Equal(user.Id, fetched.Id);
        (await cache.GetAsync(user.Id, true)).JobTitle = "changed by a caller";
        Assert.Null((await cache.GetAsync(user.Id, true)).JobTitle);
        Assert.Equal(1, reader.Gets);
        await cache.GetAsync(user.Id, false);
        Assert.Equal(2, reader.Gets);

        // GetAllAsync also hands out copies, and its second call is served from the cache, so
        // GetAlls stays 1.
        Assert.NotSame(user, (await cache.GetAllAsync()).Single());
        await cache.GetAllAsync();
        Assert.Equal(1, reader.GetAlls);
    }

    [Fact]
    public async Task CachedReader_WaitsAfterAMiss_BeforeAskingTheReaderAgain()
    {
        var reader = new CountingReader();
        var cache = new CachedDataReaderWithCloning<SFUser>(reader);
        var missing = Guid.NewGuid();

        Assert.Null(await cache.GetAsync(missing, true));
        // A second miss within IndividualCacheMissSubsequentAttemptDelay is not forwarded, so Gets
        // stays 1.
        Assert.Null(await cache.GetAsync(missing, true));
        Assert.Equal(1, reader.Gets);
        // With a zero delay the next miss asks the reader again.
        cache.IndividualCacheMissSubsequentAttemptDelay = TimeSpan.Zero;
        await cache.GetAsync(missing, true);
        Assert.Equal(2, reader.Gets);
    }

    [Fact]
    public async Task CachedReader_GoesToTheReader_WhenTheCacheIsOffOrHasNoDuration()
    {
        var reader = new CountingReader();
        var user = reader.Add();
        var off = new CachedDataReaderWithCloning<SFUser>(reader, TimeSpan.FromMinutes(1), isCacheOn: false);
        var zero = new CachedDataReaderWithCloning<SFUser>(reader, TimeSpan.Zero);

        // With caching off or a zero duration, each call goes to the reader and returns its own
        // instance, not a copy. Each reader is called twice in all, and nothing is cached.
        Assert.Same(user, await off.GetAsync(user.Id, true));
        Assert.Same(user, await zero.GetAsync(user.Id, true));
        await off.GetAllAsync();
        await zero.GetAllAsync();
        Assert.Equal(2, reader.Gets);
        Assert.Equal(2, reader.GetAlls);
        Assert.Empty(off.GetCachedModels());
    }

    [Fact]
    public async Task CachedReader_PrimesTheWholeCacheOnAMiss_WhenAskedTo()
    {
        var reader = new CountingReader();
        var user = reader.Add();
        var cache = new CachedDataReaderWithCloning<SFUser>(reader) { ShouldPrimeCacheOnIndividualCacheMiss = true };

        // With priming on, a miss calls GetAllAsync instead of GetAsync. The random id is not
        // among the results, so null is returned.
        Assert.Null(await cache.GetAsync(Guid.NewGuid()));
        cache.ClearCache();
        // After clearing, the next miss primes again, which makes GetAlls 2 while Gets stays 0,
        // and it returns a copy.
        var primed = await cache.GetAsync(user.Id);
        Assert.NotSame(user, primed);
        Assert.Equal(user.Id, primed.Id);
        Assert.Equal(0, reader.Gets);
        Assert.Equal(2, reader.GetAlls);
    }

    [Fact]
    public async Task GetPage_OrdersById_SkipsWholePages_AndTellsWhetherMoreFollow()
    {
        var reader = new CountingReader();
        foreach (var title in new[] { "e", "d", "c", "b", "a" })
            reader.Add(title);
        // Only reads are used here, so there is no writer or deleter.
        var repo = new RepoWithCaching<SFUser>(reader, null, null);
        var byId = reader.Models.Values.OrderBy(u => u.Id).Select(u => u.Id).ToList();

        // Without an ordering, results are sorted by Id. Page 2 of size 2 skips two and takes the
        // third and fourth of five, so more follow.
        var second = await repo.GetPageAsync(pageSize: 2, pageNumber: 2);
        Assert.Equal(byId.Skip(2).Take(2), second.Results.Select(u => u.Id));
        Assert.True(second.HasMoreResults);
        // Page 3 holds only the fifth item, and nothing follows it.
        var last = await repo.GetPageAsync(pageSize: 2, pageNumber: 3);
        Assert.Single(last.Results);
        Assert.False(last.HasMoreResults);
        // Page 0 gives the same items as page 1.
        Assert.Equal(byId.Take(2), (await repo.GetPageAsync(pageSize: 2, pageNumber: 0)).Results.Select(u => u.Id));

        var byTitle = new[] { new OrderingConfiguration<SFUser> { Expression = u => u.JobTitle } };
        // The filter drops "a", leaving b, c, d and e by title. A page of 3 gives b, c and d, and
        // e still follows.
        var page = await repo.GetPageAsync(u => u.JobTitle != "a", byTitle, pageSize: 3, pageNumber: 1);
        Assert.Equal(new[] { "b", "c", "d" }, page.Results.Select(u => u.JobTitle));
        Assert.True(page.HasMoreResults);
    }
}
