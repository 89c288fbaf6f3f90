/*
 * Drives the client library through its calls and checks the replies. Each test gets a client from
 * StandInHost, stores records, reads them back through other calls and compares them. The tests
 * cover setup, storage in several wire formats, the typed CRUD client, revision history, tags and
 * the dashboard calls. Most lookups go by freshly made Guids, so records that other tests store do
 * not match.
 */
using System.Net;
using Engage.ServiceFabric.Api.Client.ApiClientParts;

namespace Engage.Tests;

public class ClientTests
{
    [Fact]
    public void Setup_ReplacesTheSharedClient_AndRejectsAMissingApiRoot()
    {
        // Clears the private static client field through reflection, so that the Client getter
        // sees no setup and is expected to throw.
        typeof(SFBasicApi).GetField("client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Assert.Throws<ArgumentNullException>(() => SFBasicApi.Client);

        SFBasicApi.Setup(StandInHost.Root + "/");
        // The root is passed with an added trailing slash, and ApiRoot is expected to come back
        // without it.
        Assert.Equal(StandInHost.Root, SFBasicApi.Client.ApiRoot);
        Assert.Throws<ArgumentNullException>(() => SFBasicApi.Setup(new SFApiClientConfig()));
    }

    /// <summary>
    /// Runs the same round trip once in each of three formats, so each serializer branch must keep
    /// Id and BusinessEntityId intact.
    /// </summary>
    [Theory]
    [InlineData(SerializationType.Unknown)]
    [InlineData(SerializationType.Json)]
    [InlineData(SerializationType.MsgPack)]
    public async Task Records_AddUpdateGetListAndDelete(SerializationType format)
    {
        var client = StandInHost.Setup();
        var journey = await client.AddOrUpdateAsync(new ChildJourney { BusinessEntityId = Guid.NewGuid() }, serializationType: format);
        // The journey is sent with an empty Id, so a non-empty Id in the reply shows that one was
        // assigned and read back.
        Assert.NotEqual(Guid.Empty, journey.Id);
        journey.BusinessEntityId = Guid.NewGuid();
        await client.AddOrUpdateAsync(journey, serializationType: format);

        Assert.Equal(journey.BusinessEntityId, (await client.GetAsync<ChildJourney>(journey.Id, serializationType: format)).BusinessEntityId);
        Assert.Contains(await client.GetAllAsync<ChildJourney>(serializationType: format), j => j.Id == journey.Id);
        var today = DateTime.UtcNow;
        Assert.Contains(await client.GetAllModelsByCreatedDayAsync<ChildJourney>(today.Month, today.Day, today.Year, serializationType: format), j => j.Id == journey.Id);
        // A year earlier must give an empty list, not null, because Assert.Empty does not accept
        // null.
        Assert.Empty(await client.GetAllModelsByCreatedDayAsync<ChildJourney>(today.Month, today.Day, today.Year - 1, serializationType: format));

        Assert.True(await client.DeleteAsync<ChildJourney>(journey.Id, serializationType: format));
        Assert.Null(await client.GetAsync<ChildJourney>(journey.Id, serializationType: format));
        // A second delete of the same record must report false; this overload takes the model
        // instead of its Id.
        Assert.False(await client.DeleteAsync(journey, serializationType: format));
        // A null model is expected to give true.
        Assert.True(await client.DeleteAsync<ChildJourney>((ChildJourney)null));
    }

    [Fact]
    public async Task CrudControllerClient_WorksOnItsModelType()
    {
        // Builds the typed client over client.Core with ReportDataSetModel as both type arguments,
        // so the calls that follow need no type arguments.
        var crud = new EngageCrudControllerBaseBasicApiClient<ReportDataSetModel, ReportDataSetModel>(StandInHost.Setup().Core);
        var report = await crud.AddOrUpdateAsync(new ReportDataSetModel { BusinessEntityId = Guid.NewGuid() }, serializationType: SerializationType.Json);

        Assert.Equal(report.BusinessEntityId, (await crud.GetAsync(report.Id)).BusinessEntityId);
        Assert.Contains(await crud.GetAllAsync(), r => r.Id == report.Id);
        var today = DateTime.UtcNow;
        Assert.Contains(await crud.GetAllModelsByCreatedDayAsync(today.Month, today.Day, today.Year), r => r.Id == report.Id);
        Assert.True(await crud.DeleteAsync(report));
        // The record was already deleted through the model, so deleting it again by Id must give
        // false.
        Assert.False(await crud.DeleteAsync(report.Id));
    }

    [Fact]
    public async Task RevisionHistory_KeepsReplacedCopies_AndDeletes()
    {
        var client = StandInHost.Setup();
        var entity = await client.AddOrUpdateAsync(new BusinessEntity { HeaderLogoUrl = "first" });
        entity.HeaderLogoUrl = "second";
        await client.AddOrUpdateAsync(entity);
        entity.HeaderLogoUrl = "third";
        await client.AddOrUpdateAsync(entity);

        var history = await client.GetRevisionHistoryAsync<BusinessEntity, BusinessEntity>(entity.Id);
        // Three saves of one entity leave two replaced copies, expected oldest first and without
        // the current value "third".
        Assert.Equal(new[] { "first", "second" }, history.Select(e => e.HeaderLogoUrl));
        Assert.DoesNotContain(await client.GetRevisionDeletesAsync<BusinessEntity>(typeof(BusinessEntity)), e => e.Id == entity.Id);

        await client.DeleteAsync<BusinessEntity>(entity.Id);
        // After the delete, the deletes list must hold the last stored copy; it is read here over
        // MsgPack.
        var deletes = await client.GetRevisionDeletesAsync<BusinessEntity, BusinessEntity>(serializationType: SerializationType.MsgPack);
        Assert.Equal("third", deletes.Single(e => e.Id == entity.Id).HeaderLogoUrl);
    }

    [Fact]
    public async Task Tags_AddListFindAndRemove()
    {
        var client = StandInHost.Setup();
        var journey = await client.AddOrUpdateAsync(new ChildJourney());
        var typeId = Guid.NewGuid();
        // The tag text contains a space and an ampersand, and it must still match exactly in the
        // later lookups.
        var tag = await client.AddTag<ChildJourney>(new EngageTag { ItemId = journey.Id, TypeId = typeId, Tag = "vip & co" }, serializationType: SerializationType.Json);

        // The tag is sent without an Id, so the reply must carry a new one.
        Assert.NotEqual(Guid.Empty, tag.Id);
        Assert.Contains(await client.GetAllTagsAsync<ChildJourney>(), t => t.Id == tag.Id);
        Assert.Equal(tag.Id, (await client.GetTagsForItem<ChildJourney>(journey.Id)).Single().Id);
        Assert.True(await client.DoesTagExist<ChildJourney>(journey.Id, "vip & co", typeId));
        // The same item and text with a different TypeId must not match, since all three fields
        // count.
        Assert.False(await client.DoesTagExist<ChildJourney>(journey.Id, "vip & co", Guid.NewGuid()));
        Assert.Equal(journey.Id, (await client.FindByTag<ChildJourney>("vip & co", typeId)).Single().Id);
        // FindByTag is scoped to the model type, so the same text and kind find nothing for
        // BusinessEntity.
        Assert.Empty(await client.FindByTag<BusinessEntity>("vip & co", typeId));

        Assert.True(await client.RemoveTag<ChildJourney>(tag.Id));
        // Removing the same tag a second time must give false.
        Assert.False(await client.RemoveTag<ChildJourney>(tag.Id));
        Assert.Empty(await client.GetTagsForItem<ChildJourney>(journey.Id));
    }

    [Fact]
    public async Task DashboardCalls_ReachTheirRoutes()
    {
        var client = StandInHost.Setup();
        var entityId = Guid.NewGuid();
        var behavior = new UserBehaviorRecord { Id = Guid.NewGuid(), EventName = "opened" };
        Assert.True(await client.LogUserBehaviorAsync(behavior));
        Assert.Equal("opened", (await client.GetAsync<UserBehaviorRecord>(behavior.Id)).EventName);

        var user = new SFUser { Id = Guid.NewGuid(), JobTitle = "Clerk" };
        // This call returns an HTTP response instead of a model, so only its status is checked.
        Assert.Equal(HttpStatusCode.OK, (await client.AddOrUpdateTempAsync(user, SerializationType.Json)).StatusCode);
        Assert.Equal("Clerk", (await client.GetAsync<SFUser>(user.Id)).JobTitle);
        await client.TempDeleteUser(user.Id);
        // TempDeleteUser is expected to remove the user, so the lookup must give null.
        Assert.Null(await client.GetAsync<SFUser>(user.Id));

        var entity = new BusinessEntity { Id = entityId, HeaderLogoUrl = "logo" };
        await client.AddOrUpdateBusinessEntityAsync(entity, serializationType: SerializationType.MsgPack);
        // The path is relative to the API root and already carries its query.
        Assert.Equal("logo", (await client.GetFromPathAsync<BusinessEntity>($"api/BusinessEntity?id={entityId}")).HeaderLogoUrl);

        var journey = await client.AddOrUpdateAsync(new ChildJourney { BusinessEntityId = entityId });
        var form = await client.AddOrUpdateAsync(new FormView { ChildJourneyId = journey.Id });
        Assert.Equal(form.Id, (await client.GetPortalForm(journey.Id)).Id);
        // A journey that has no form must give null rather than an error.
        Assert.Null(await client.GetPortalForm(Guid.NewGuid()));
        // The Id is set before sending so that the view can be fetched afterwards.
        var portal = new PushPortalView { Id = Guid.NewGuid(), ChildJourneyId = journey.Id };
        await client.SubmitPushPortal(portal, serializationType: SerializationType.Json);
        Assert.NotNull(await client.GetAsync<PushPortalView>(portal.Id));

        var report = await client.AddOrUpdateAsync(new ReportDataSetModel { BusinessEntityId = entityId });
        Assert.Equal(report.Id, (await client.GetReportingDataForEntity(entityId)).Single().Id);
        Assert.Equal(journey.Id, (await client.GetJourneysByBusinessEntityId(entityId, serializationType: SerializationType.Json)).Single().Id);

        // The expected results fit one rule: spaces, dashes, dots and brackets are removed, and 10
        // to 15 digits must remain after at most one leading plus. "+1 (555) 123-4567" leaves 11
        // digits and "555.123.4567.890" leaves 13, so both pass. "555-1234" leaves 7, "++1…" keeps
        // a second plus, and "x" is not a digit, so those three fail.
        Assert.True(await client.ValidatePhoneNumber("+1 (555) 123-4567"));
        Assert.True(await client.ValidatePhoneNumber("555.123.4567.890"));
        Assert.False(await client.ValidatePhoneNumber("555-1234"));
        Assert.False(await client.ValidatePhoneNumber("++15551234567"));
        Assert.False(await client.ValidatePhoneNumber("555-123-456x"));
    }
}
