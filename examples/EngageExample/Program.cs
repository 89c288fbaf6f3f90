// The library's example: stores a business entity's journeys and report through the client, reads
// them back, tags one and finds it by its tag, then deletes one. Usage: EngageExample <api root>
using Engage.Core.Data.Shared;
using Engage.Core.Data.Shared.ServiceFabricRecords;

SFBasicApi.Setup(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
var client = SFBasicApi.Client;

var entity = await client.AddOrUpdateAsync(new BusinessEntity { HeaderLogoUrl = "https://example.com/logo.png" });
var welcome = await client.AddOrUpdateAsync(new ChildJourney { BusinessEntityId = entity.Id });
var reminder = await client.AddOrUpdateAsync(new ChildJourney { BusinessEntityId = entity.Id });
var report = await client.AddOrUpdateAsync(new ReportDataSetModel { BusinessEntityId = entity.Id });
Console.WriteLine($"Stored business entity {entity.Id}, journeys {welcome.Id} and {reminder.Id}, report {report.Id}");

foreach (var journey in await client.Engagement.GetChildJourneysByEntityId(entity.Id))
    Console.WriteLine($"Read back journey {journey.Id}");
foreach (var model in await client.Engagement.GetSubscriberDataReportsByEntityId(entity.Id))
    Console.WriteLine($"Read back report {model.Id}");

var tagType = Guid.NewGuid();
await client.AddTag<ChildJourney>(new EngageTag { ItemId = welcome.Id, TypeId = tagType, Tag = "welcome" });
foreach (var journey in await client.FindByTag<ChildJourney>("welcome", tagType))
    Console.WriteLine($"Tagged 'welcome': journey {journey.Id}");

Console.WriteLine($"Deleted journey {reminder.Id}: {await client.DeleteAsync<ChildJourney>(reminder.Id)}");
Console.WriteLine($"Journeys left: {(await client.Engagement.GetChildJourneysByEntityId(entity.Id)).Count}");
