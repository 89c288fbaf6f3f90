using System.Security.Cryptography;
using System.Text;

namespace Engage.Tests;

public class ControllerClientTests
{
    [Fact]
    public async Task CurrentUser_InfoRolesViewAndTerms()
    {
        // The user is created before any sign-in so that its Id can later serve as the token.
        var user = await StandInHost.Setup().AddOrUpdateAsync(new SFUser { JobTitle = "Owner" });
        var role = await SFBasicApi.Client.AddOrUpdateAsync(new UserRoleClaim { UserId = user.Id, Role = "Admin" });
        // A claim for an unrelated user, so the Single() checks below show that roles are filtered
        // to the signed-in user.
        await SFBasicApi.Client.AddOrUpdateAsync(new UserRoleClaim { UserId = Guid.NewGuid(), Role = "Other" });
        // The token is a fresh Guid that matches no stored user, so with skipHandleNoAuth the "my"
        // calls are expected to return null.
        var signedOut = StandInHost.SetupSignedIn(() => Guid.NewGuid().ToString());
        Assert.Null(await signedOut.GetMyUserInfoAsync(skipHandleNoAuth: true));
        Assert.Null(await signedOut.GetMyUserViewAsync(new SFUserViewRequest(), skipHandleNoAuth: true));

        // The token delegate yields the created user's Id, and the service resolves that Id as the
        // current user.
        var client = StandInHost.SetupSignedIn(() => user.Id.ToString());
        Assert.Equal("Owner", (await client.GetMyUserInfoAsync(skipHandleNoAuth: true)).User.JobTitle);
        Assert.Equal(user.Id, (await client.GetMyUserInfoAsync()).User.Id);
        Assert.Equal(role.Id, (await client.GetMyRolesAsync()).Single().Id);
        var view = await client.GetMyUserViewAsync(new SFUserViewRequest { IncludeRoles = true });
        Assert.Equal(user.Id, view.User.Id);
        Assert.Equal("Admin", view.Roles.Single().Role);
        // Without IncludeRoles the view still carries a Roles collection, but it is empty even
        // though the user holds the Admin claim.
        Assert.Empty((await client.GetMyUserViewAsync(new SFUserViewRequest(), skipHandleNoAuth: true)).Roles);

        // AcceptTerms takes no user id; the read-back shows the flag lands on the signed-in user's
        // record.
        Assert.True(await client.Clarity.AcceptTerms());
        Assert.True((await client.GetAsync<SFUser>(user.Id)).HasAcceptedTerms);
    }

    [Fact]
    public async Task ApxUsers_GetByIdAndEmail_AndSavingClearsTheUserCaches()
    {
        var client = StandInHost.Setup();
        // The client-side SFUser repository; GetAllAsync after a save makes its cache non-empty,
        // so the clearing assertion below is meaningful.
        var users = SFRepos.GetOrCreateRepo<SFUser>();
        await client.AddOrUpdateAsync(new SFUser { Id = Guid.NewGuid() });
        await users.GetAllAsync();
        Assert.NotEmpty(users.GetCachedModels());

        // Saving an ApxSFUser empties the SFUser cache; the Guid in the address keeps the email
        // unique on the long-lived service.
        var apx = await client.ApxUsers.AddOrUpdateAsync(new ApxSFUser { Email = $"a+{Guid.NewGuid()}@example.com" });
        Assert.Empty(users.GetCachedModels());
        Assert.Equal(apx.Email, (await client.ApxUsers.GetAsync(apx.Id)).Email);
        // Lookup by the upper-cased address still finds the record, so email matching ignores
        // case.
        Assert.Equal(apx.Id, (await client.ApxUsers.GetByEmailAsync(apx.Email.ToUpperInvariant())).Id);
        Assert.Null(await client.ApxUsers.GetByEmailAsync("nobody@example.com", serializationType: SerializationType.MsgPack));
    }

    [Fact]
    public async Task Clarity_LocalizationsEventsViewsTitlesAndUrls()
    {
        var client = StandInHost.Setup();
        // A random application tag keeps these entries apart from localizations saved by other
        // tests.
        var app = Guid.NewGuid().ToString();
        var spanish = await client.AddOrUpdateAsync(new LocalizationKeyValues { ApplicationTag = app, LanguageCode = LocalizationLanguageCode.Spanish, Key = "hi", Value = "hola" });
        await client.AddOrUpdateAsync(new LocalizationKeyValues { ApplicationTag = app, LanguageCode = LocalizationLanguageCode.English, Key = "hi", Value = "hi" });
        // Both entries share the key "hi"; only the Spanish one comes back.
        Assert.Equal(spanish.Id, (await client.Clarity.GetLocalizationsForApplication(app, LocalizationLanguageCode.Spanish)).Single().Id);

        var posted = new UserBehaviorRecord { Id = Guid.NewGuid(), EventName = "posted" };
        var sent = new UserBehaviorRecord { Id = Guid.NewGuid(), EventName = "got" };
        // The test sets both event Ids so that GetAsync can read each record back afterwards.
        Assert.True(await client.Clarity.LogUserEvent(posted));
        Assert.True(await client.Clarity.LogUserEventWithGet(sent, serializationType: SerializationType.Json));
        Assert.Equal("got", (await client.GetAsync<UserBehaviorRecord>(sent.Id)).EventName);
        Assert.NotNull(await client.GetAsync<UserBehaviorRecord>(posted.Id));

        var accountId = Guid.NewGuid();
        var first = await client.AddOrUpdateAsync(new SFUser { AccountId = accountId, JobTitle = "Zookeeper" });
        await client.AddOrUpdateAsync(new SFUser { AccountId = accountId, JobTitle = "Aviator" });
        await client.AddOrUpdateAsync(new UserRoleClaim { UserId = first.Id, Role = "Editor" });
        var withRoles = new SFUserViewRequest { IncludeRoles = true };
        Assert.Equal("Editor", (await client.Clarity.GetUserView(first.Id, withRoles)).Roles.Single().Role);
        Assert.Empty((await client.Clarity.GetUserView(first.Id, new SFUserViewRequest())).Roles);
        // Both users share the account, so two views come back, including the one with no roles.
        Assert.Equal(2, (await client.Clarity.GetUserViewsForAccount(accountId, withRoles, serializationType: SerializationType.MsgPack)).Count);

        var titles = (await client.Clarity.GetUserJobTitles()).Select(t => t.Text).ToList();
        // Titles are expected sorted ordinally and free of duplicates; only containment is checked
        // because users from other tests add titles too.
        Assert.Equal(titles.Order(StringComparer.Ordinal), titles);
        Assert.Equal(titles.Distinct(), titles);
        Assert.Contains("Aviator", titles);

        var imageId = Guid.NewGuid();
        // The image was never saved, so the URL is built from the service root and the id alone.
        Assert.Equal($"{StandInHost.Root}/ImageLibrary/{imageId}", await client.Clarity.GetImageLibraryUrl(imageId));
        var entity = await client.AddOrUpdateAsync(new BusinessEntity { HeaderLogoUrl = "https://logo" });
        Assert.Equal("https://logo", await client.Clarity.GetEntityHeaderLogoUrl(entity.Id));
        // An unknown entity yields an empty string rather than null.
        Assert.Equal(string.Empty, await client.Clarity.GetEntityHeaderLogoUrl(Guid.NewGuid()));
    }

    [Fact]
    public async Task Engagement_PortalsReportsSendsAndJourneys()
    {
        var client = StandInHost.Setup();
        var engagement = client.Engagement;
        var entityId = Guid.NewGuid();
        var withForm = await client.AddOrUpdateAsync(new ChildJourney { BusinessEntityId = entityId });
        var withoutForm = await client.AddOrUpdateAsync(new ChildJourney { BusinessEntityId = entityId });
        var form = await client.AddOrUpdateAsync(new FormView { ChildJourneyId = withForm.Id });
        var report = await client.AddOrUpdateAsync(new ReportDataSetModel { BusinessEntityId = entityId });

        Assert.Equal(form.Id, (await engagement.GetPushPortal(withForm.Id)).Id);
        // A journey without a form still yields a portal, but with an empty Id.
        Assert.Equal(Guid.Empty, (await engagement.GetPushPortal(withoutForm.Id)).Id);
        // Only the journey that has a form appears among the campaigns.
        Assert.Equal(withForm.Id, (await engagement.GetPushPortalsForEntityId(entityId, serializationType: SerializationType.Json)).Campaigns.Single().Id);
        Assert.Equal(report.Id, (await engagement.GetSubscriberDataReportsByEntityId(entityId)).Single().Id);
        Assert.Equal(2, (await engagement.GetChildJourneysByEntityId(entityId, serializationType: SerializationType.MsgPack)).Count);

        var send = new JourneySendView { Id = Guid.NewGuid(), ChildJourneyId = withForm.Id, FirstName = "Ana", PhoneNumber = "5551234567" };
        Assert.True(await engagement.SubmitPushPortal(send));
        // This send targets an unknown journey and its result is not asserted; the single trace id
        // below shows it is not counted under this entity.
        await engagement.SubmitPushPortal(new JourneySendView { Id = Guid.NewGuid(), ChildJourneyId = Guid.NewGuid() });
        var now = DateTime.UtcNow;
        // The report is keyed by entity, month and year, and the send falls in the current month.
        Assert.Equal(send.Id, (await engagement.IndividualRecipientReport(entityId, (byte)now.Month, now.Year)).TraceIds.Single());
        Assert.Empty((await engagement.IndividualRecipientReport(entityId, (byte)now.Month, now.Year - 1)).TraceIds);
        Assert.Equal("Ana", await engagement.UnmaskFirstName(send.Id));
        Assert.Equal("5551234567", await engagement.UnmaskPhoneNumber(send.Id, serializationType: SerializationType.Json));
        // An unknown send id unmasks to an empty string.
        Assert.Equal(string.Empty, await engagement.UnmaskFirstName(Guid.NewGuid()));

        var embed = new BoldBIEmbedRequest { embedQuerString = "embed_user=a@b.c&embed_time=1", dashboardServerApiUrl = "https://bi/api" };
        // The expected signature is the Base64 HMAC-SHA256 of the query string, keyed with the
        // secret the host passes through --EmbedSecret.
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(StandInHost.EmbedSecret), Encoding.UTF8.GetBytes(embed.embedQuerString)));
        // The API URL, then "?", the unchanged query string and the appended embed_signature, with
        // the Base64 left unescaped.
        Assert.Equal($"https://bi/api?embed_user=a@b.c&embed_time=1&embed_signature={signature}",
            await engagement.AuthorizeBoldBiReport(embed, entityId.ToString(), LocalizationLanguageCode.English, new SFUserViewRequest()));
    }
}
