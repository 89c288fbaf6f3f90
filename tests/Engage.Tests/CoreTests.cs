/*
 * Tests the API client's core behaviour against a local host: planned outages that lock calls or
 * make them read-only for the features a call names, the caching of outage records, read-only
 * configuration, bearer-token authentication and its not-authorized handler, request auditing to a
 * file, and the helper that adds a serialization flag to URLs. Each test builds a client through
 * StandInHost.Setup or SetupSignedIn with a config callback. It then asserts on results, on thrown
 * exceptions, or on what handler lambdas recorded in local lists and counters.
 */
using System.Net;

namespace Engage.Tests;

public class CoreTests
{
    /// <summary>
    /// Stores an outage with a two-hour window that starts startsInHours from now. With the default
    /// of -1 the window runs from one hour ago to one hour ahead, so the outage is active. With 24
    /// it lies wholly in the future. The tests use the Id of the returned record.
    /// </summary>
    private static async Task<PlannedOutageRecord> StoreOutage(PlannedOutageFeature feature, PlannedOutageType type, double startsInHours = -1)
    {
        return await StandInHost.Setup().AddOrUpdateAsync(new PlannedOutageRecord
        {
            Feature = feature,
            Type = type,
            Starts = DateTime.UtcNow.AddHours(startsInHours),
            Ends = DateTime.UtcNow.AddHours(startsInHours + 2)
        });
    }

    [Fact]
    public async Task LockedOutage_BlocksCallsThatCheckItsFeature_UnlessBypassed()
    {
        var outage = await StoreOutage(PlannedOutageFeature.ClarityMobile, PlannedOutageType.Locked);
        var mobile = new List<PlannedOutageFeature> { PlannedOutageFeature.ClarityMobile };
        var handled = new List<ApiRequestContext>();
        // The handler only records each context, so the test can check which outage records and
        // features the client reported.
        var client = StandInHost.Setup(c => c.HandleRequestWhenApiIsLocked = context => { handled.Add(context); return Task.CompletedTask; });

        // This call passes no feature list, so no outage check happens and the read succeeds
        // despite the locked outage.
        Assert.NotNull(await client.GetAsync<PlannedOutageRecord>(outage.Id));
        // This is the same read naming the locked feature. The handler runs once and the call
        // still ends in an InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetAsync<PlannedOutageRecord>(outage.Id, mobile));
        Assert.Equal(outage.Id, handled.Single().OutageRecords.Single().Id);
        Assert.Contains(PlannedOutageFeature.ClarityMobile, handled.Single().OutageFeatures);

        // With the throw flag on, the failure is a plain Exception with a lock message rather than
        // the handler path.
        client = StandInHost.Setup(c => c.ShouldThrowWhenOperationAttemptedAndApiIsLocked = true);
        var locked = await Assert.ThrowsAsync<Exception>(() => client.GetAllAsync<ChildJourney>(mobile));
        Assert.StartsWith("API is currently locked", locked.Message);

        // PlannedOutageTypesToCheck makes the check apply even to calls that pass no features.
        // GetPlannedOutageById still succeeds, so reading the outage itself is not blocked.
        client = StandInHost.Setup(c => { c.ShouldThrowWhenOperationAttemptedAndApiIsLocked = true; c.PlannedOutageTypesToCheck = mobile; });
        await Assert.ThrowsAsync<Exception>(() => client.GetAllAsync<ChildJourney>());
        Assert.NotNull(await client.GetPlannedOutageById(outage.Id));

        // The bypass flag wins over both the locked outage and the throw flag.
        client = StandInHost.Setup(c => { c.ShouldThrowWhenOperationAttemptedAndApiIsLocked = true; c.ShouldBypassPlannedOutageCheck = true; });
        Assert.NotNull(await client.GetAsync<PlannedOutageRecord>(outage.Id, mobile));
    }

    [Fact]
    public async Task ReadOnlyOutage_BlocksOnlyWrites()
    {
        await StoreOutage(PlannedOutageFeature.ClarityWeb, PlannedOutageType.ReadOnly);
        var web = new List<PlannedOutageFeature> { PlannedOutageFeature.ClarityWeb };
        var handled = 0;
        // The counter shows how many attempted writes reached the handler.
        var client = StandInHost.Setup(c => c.HandleAttemptedWriteWhenNotAllowed = context => { handled++; return Task.CompletedTask; });

        // This call passes no feature list, so the read-only outage does not apply and the journey
        // is created.
        var journey = await client.AddOrUpdateAsync(new ChildJourney());
        // Reads that name the read-only feature still pass.
        Assert.NotNull(await client.GetAsync<ChildJourney>(journey.Id, web));
        var error = await Assert.ThrowsAsync<Exception>(() => client.DeleteAsync<ChildJourney>(journey.Id, web));
        Assert.Contains("read only", error.Message);
        await Assert.ThrowsAsync<Exception>(() => client.Clarity.LogUserEvent(new UserBehaviorRecord(), web));
        // Only the delete and the user event reached the handler, not the read, which makes the
        // count two.
        Assert.Equal(2, handled);
        // The refused delete left the journey in place.
        Assert.NotNull(await client.GetAsync<ChildJourney>(journey.Id));
    }

    [Fact]
    public async Task DashboardOutageQueries_FindActiveOnesByAppAndAnyById()
    {
        var active = await StoreOutage(PlannedOutageFeature.EngagementModule, PlannedOutageType.ReadOnly);
        // This outage starts 24 hours ahead, so it exists but is not yet active.
        var later = await StoreOutage(PlannedOutageFeature.EngagementModule, PlannedOutageType.ReadOnly, startsInHours: 24);
        var client = StandInHost.Setup();

        var all = await client.GetAllActivePlannedOutagesAsync(SerializationType.Json);
        Assert.Contains(all, o => o.Id == active.Id);
        Assert.DoesNotContain(all, o => o.Id == later.Id);
        Assert.Contains(await client.GetActivePlannedOutagesByAppAsync(PlannedOutageFeature.EngagementModule), o => o.Id == active.Id);
        // The string overload with another app name does not return the EngagementModule outage.
        Assert.DoesNotContain(await client.GetActivePlannedOutagesByAppAsync("Clarity"), o => o.Id == active.Id);
        // Lookup by id finds outages that are not active yet, and the MsgPack round trip keeps
        // Starts.
        Assert.Equal(later.Starts, (await client.GetPlannedOutageById(later.Id, SerializationType.MsgPack)).Starts);
    }

    [Fact]
    public async Task OutageRecords_AreFetchedOncePerCacheDuration_AndFilteredEachTime()
    {
        var first = await StoreOutage(PlannedOutageFeature.Dashboard, PlannedOutageType.Locked);
        var dashboard = new List<PlannedOutageFeature> { PlannedOutageFeature.Dashboard };
        // A core of its own, so the first GetOutageRecords call below is the one that fetches.
        var core = new SFApiCore(new SFApiClientConfig(StandInHost.Root));

        Assert.Contains(await core.GetOutageRecords(dashboard), o => o.Id == first.Id);
        var second = await StoreOutage(PlannedOutageFeature.Dashboard, PlannedOutageType.Locked);
        // The second outage was stored after the fetch. Within PlannedOutageCacheDuration the
        // cached list is served, so it is missing.
        Assert.DoesNotContain(await core.GetOutageRecords(dashboard), o => o.Id == second.Id);
        // Filtering runs on every call: an empty feature list gives an empty result even though
        // records are cached.
        Assert.Empty(await core.GetOutageRecords(new List<PlannedOutageFeature>()));

        // With a zero duration the next call fetches again and sees the second outage.
        core.Config.PlannedOutageCacheDuration = TimeSpan.Zero;
        Assert.Contains(await core.GetOutageRecords(dashboard), o => o.Id == second.Id);
    }

    [Fact]
    public async Task ReadOnlyConfig_ThrowsOrSkipsWritesSilently()
    {
        var client = StandInHost.Setup(c => c.IsReadOnly = true);
        // By default a write in read-only mode throws.
        await Assert.ThrowsAsync<Exception>(() => client.AddOrUpdateAsync(new ChildJourney()));

        // With throwing turned off the write is skipped silently. It returns null and stores
        // nothing, as the read below shows.
        client = StandInHost.Setup(c => { c.IsReadOnly = true; c.ShouldThrowWhenWriteAttemptedInReadOnlyMode = false; });
        var journey = new ChildJourney { Id = Guid.NewGuid() };
        Assert.Null(await client.AddOrUpdateTempAsync(journey));
        Assert.Null(await client.GetAsync<ChildJourney>(journey.Id));
    }

    [Fact]
    public async Task Authentication_SendsTheToken_AndHandles401()
    {
        var user = await StandInHost.Setup().AddOrUpdateAsync(new SFUser());
        var token = "not-a-user";
        var handled = 0;
        var info = new NotAuthorizedHandledInfo { ShouldRetryRequeset = true };
        // The first 401 calls the handler, which swaps in the user's id as the token and asks for
        // a retry. The retried request succeeds, so the handler count is 1.
        var client = StandInHost.SetupSignedIn(() => token, () => { handled++; token = user.Id.ToString(); return Task.FromResult(info); });

        Assert.Equal(user.Id, (await client.GetMyUserInfoAsync()).User.Id);
        Assert.Equal(1, handled);

        token = "not-a-user";
        info = new NotAuthorizedHandledInfo { ShouldReturnDefault = true };
        client = StandInHost.SetupSignedIn(() => token, () => { handled++; return Task.FromResult(info); });
        // ShouldReturnDefault makes the 401 give a default result with a null User instead of
        // throwing. The handler count becomes 2.
        Assert.Null((await client.GetMyUserInfoAsync()).User);
        info.ShouldReturnDefault = false;
        // With neither flag set, the 401 throws and the count becomes 3.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetMyRolesAsync());
        info.ShouldRetryRequeset = true;
        // With retry on but the token still rejected, the handler runs for the first 401 and again
        // for the retried one before the call throws. That takes the count from 3 to 5, so a call
        // retries only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetMyRolesAsync());
        Assert.Equal(5, handled);

        token = string.Empty;
        // An empty token fails before any request, with a message naming GetBearerToken.
        var noToken = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetMyRolesAsync());
        Assert.Contains("GetBearerToken", noToken.Message);
        client = StandInHost.SetupSignedIn(() => "not-a-user");
        // A 401 with no HandleNotAuthenticated handler configured throws and names it.
        var noHandler = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetMyRolesAsync());
        Assert.Contains("HandleNotAuthenticated", noHandler.Message);

        token = user.Id.ToString();
        // GetBearerToken set directly on the config works like SetupSignedIn, and it is read on
        // each request.
        client = StandInHost.Setup(config => config.GetBearerToken = () => Task.FromResult(token));
        Assert.Equal(user.Id, (await client.GetMyUserInfoAsync()).User.Id);
        token = string.Empty;
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetMyUserInfoAsync());

        var forbidden = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Core.CheckAccess(new HttpResponseMessage(HttpStatusCode.Forbidden)));
        Assert.Contains("permissions", forbidden.Message);
        // A null response does not throw; it yields a result flagged as a fatal error.
        Assert.True((await client.Core.CheckAccess(null)).IsFatalError);
        var serviceError = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetFromPathAsync<object>("api/NoSuchController"));
        // The service's own error text becomes the exception message.
        Assert.Equal("There is no controller NoSuchController", serviceError.Message);
    }

    [Fact]
    public async Task Audit_WritesALineBeforeAndAfterEachRequest()
    {
        // A unique file name keeps runs apart, and the finally block deletes the file.
        var fileName = $"audit-{Guid.NewGuid()}.txt";
        var client = StandInHost.Setup(c => { c.ShouldAuditOperations = true; c.AuditFileName = fileName; });
        var journey = await client.AddOrUpdateAsync(new ChildJourney { Id = Guid.NewGuid() });
        var path = client.Config.GetAuditPath();
        try
        {
            var lines = File.ReadAllLines(path);
            // Each request writes a tab-separated line before it runs: method, URL, model Id and
            // Pre-Op. The line after it also carries the status.
            Assert.Equal($"POST\t{client.ApiRoot}/api/ChildJourney\tId:{journey.Id}\tPre-Op", lines[0]);
            Assert.Equal($"POST\t{client.ApiRoot}/api/ChildJourney\tId:{journey.Id}\tPost-Op\tOK", lines[1]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(SerializationType.Unknown, "", "application/xml")]
    [InlineData(SerializationType.DataContract, "/xml", "application/xml")]
    [InlineData(SerializationType.Xml, "/xml", "application/xml")]
    [InlineData(SerializationType.Json, "/json", "application/json")]
    [InlineData(SerializationType.MsgPack, "/msgpack", "application/x-msgpack")]
    public void ApiHelper_PutsTheFlagBeforeTheQuery_AndNamesTheHeader(SerializationType format, string flag, string header)
    {
        Assert.Equal($"http://host/api/X{flag}?id=1&b=2", SFApiHelper.ApplySerializationToUrl("http://host/api/X?id=1&b=2", format));
        Assert.Equal($"http://host/api/X{flag}", SFApiHelper.ApplySerializationToUrl("http://host/api/X", format));
        Assert.Equal(header, SFApiHelper.GetSerializationHeader(format));
    }
}
