// Stand-in for the Engage service: answers every route the client library calls, keeping its data
// in memory. Sign-in is a plain stand-in: the bearer token is the Id of a stored SFUser.
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Engage.Core.Data.Shared;
using Engage.Core.Data.Shared.ServiceFabricRecords;
using Engage.Core.Helpers;

namespace EngageService;

public class StandIn
{
    /// <summary>
    /// Builds the service; settings come from appsettings.json and the arguments (--urls, --EmbedSecret).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var service = new StandIn(app.Configuration["EmbedSecret"] ?? string.Empty);
        app.Map("/api/{**path}", service.Handle);
        return app;
    }

    private class Table
    {
        public Dictionary<Guid, object> Rows { get; } = new();
        public Dictionary<Guid, DateTime> Created { get; } = new();
        public Dictionary<Guid, List<object>> History { get; } = new();
        public List<object> Deletes { get; } = new();
        public List<EngageTag> Tags { get; } = new();
    }

    private class Reply(int status, string error) : Exception(error)
    {
        public int Status { get; } = status;
    }

    private static readonly Dictionary<string, SerializationType> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        ["json"] = SerializationType.Json, ["xml"] = SerializationType.Xml, ["msgpack"] = SerializationType.MsgPack
    };

    /// <summary>
    /// The library's record types with an Id, by class name.
    /// </summary>
    private static readonly Dictionary<string, Type> RecordTypes = typeof(EngageTag).Assembly.GetTypes()
        .Where(t => t.Namespace == typeof(EngageTag).Namespace && t.IsClass && typeof(IGloballyUnique).IsAssignableFrom(t))
        .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<Type, Table> tables = new();
    private readonly string embedSecret;

    public StandIn(string embedSecret)
    {
        this.embedSecret = embedSecret;
    }

    private async Task Handle(HttpContext http, string? path)
    {
        var segments = (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        var format = SerializationType.Unknown;
        if (segments.Count > 1 && Formats.TryGetValue(segments[^1], out var flag))
        {
            format = flag;
            segments.RemoveAt(segments.Count - 1);
        }
        var body = await new StreamReader(http.Request.Body).ReadToEndAsync();
        var request = new Request(http, segments.ElementAtOrDefault(0) ?? string.Empty, segments.ElementAtOrDefault(1) ?? string.Empty, format, body);
        string text;
        try
        {
            object? answer;
            lock (tables)
                answer = Route(request);
            text = answer == null ? string.Empty : SerializationHelper.Serialize(answer, format);
            http.Response.ContentType = SFApiHelper.GetSerializationHeader(format);
        }
        catch (Reply reply)
        {
            http.Response.StatusCode = reply.Status;
            http.Response.ContentType = "application/json";
            text = JsonSerializer.Serialize(new ApiErrorResponse { Error = reply.Message });
        }
        await http.Response.WriteAsync(text);
    }

    private object? Route(Request r)
    {
        switch ($"{r.Method} {r.Controller}/{r.Action}")
        {
            case "GET PlannedOutage/GetAllActive":
                return ActiveOutages();
            case "GET PlannedOutage/GetAllActiveByApp":
                return ActiveOutages().Where(o => o.Feature.ToString().StartsWith(r.Query("applicationStartsWith"))).ToList();
            case "GET PlannedOutage/GetById":
                return Find<PlannedOutageRecord>(r.QueryGuid("id"));
            case "GET SFUser/my":
                return new AllUserInfo { User = Caller(r) };
            case "GET SFUser/MyRoles":
                var me = Caller(r);
                return All<UserRoleClaim>().Where(c => c.UserId == me.Id).ToList();
            case "POST Clarity/MyUserView":
                return View(Caller(r), r.Body<SFUserViewRequest>());
            case "POST Clarity/AcceptTerms":
                Caller(r).HasAcceptedTerms = true;
                return true;
            case "POST UserBehaviorRecord/log":
            case "POST Clarity/LogUserEvent":
            case "GET Clarity/LogUserEvent":
                Save(r.Body<UserBehaviorRecord>());
                return true;
            case "GET Clarity/GetLocalizationsForApplication":
                var tag = r.Query("applicationTag");
                if (!Enum.TryParse<LocalizationLanguageCode>(r.Query("localizationCode"), out var language))
                    throw new Reply(400, "localizationCode is not a language code");
                return All<LocalizationKeyValues>().Where(l => l.ApplicationTag == tag && l.LanguageCode == language).ToList();
            case "POST Clarity/GetUserView":
                return View(Find<SFUser>(r.QueryGuid("userId")), r.Body<SFUserViewRequest>());
            case "POST Clarity/GetUserViewsForAccount":
                var accountId = r.QueryGuid("accountId");
                var viewRequest = r.Body<SFUserViewRequest>();
                return All<SFUser>().Where(u => u.AccountId == accountId).Select(u => View(u, viewRequest)!).ToList();
            case "GET Clarity/GetUserJobTitles":
                return All<SFUser>().Select(u => u.JobTitle).Where(t => !string.IsNullOrEmpty(t)).Distinct().Order()
                    .Select(t => new ListRecordItem { Text = t }).ToList();
            case "GET Clarity/GetImageLibraryUrl":
                return $"{r.Http.Request.Scheme}://{r.Http.Request.Host}/ImageLibrary/{r.QueryGuid("imageId")}";
            case "GET Clarity/GetEntityHeaderLogoUrl":
                return Find<BusinessEntity>(r.QueryGuid("entityId"))?.HeaderLogoUrl;
            case "GET EngagementModule/GetPushPortal":
                return FormFor(r.QueryGuid("childJourneyId"));
            case "GET PushPortalForm/":
                return FormFor(r.QueryGuid("childCampaignId"));
            case "GET EngagementModule/GetPushPortalsForEntityId":
                return new PushPortalCampaignList { Campaigns = Journeys(r.QueryGuid("id")).Where(j => FormFor(j.Id) != null).ToList() };
            case "POST EngagementModule/SubmitPushPortal":
                Save(r.Body<JourneySendView>());
                return true;
            case "POST PushPortalForm/PushPortalSubmit":
                return Save(r.Body<PushPortalView>());
            case "GET EngagementModule/SubscriberDataReportsByEntityId":
            case "GET Reports/ReportByEntityId":
                var entityId = r.QueryGuid("id");
                return All<ReportDataSetModel>().Where(m => m.BusinessEntityId == entityId).ToList();
            case "GET EngagementModule/GetChildJourneysByEntityId":
            case "GET ChildJourney/GetAllByBusinessEntityId":
                return Journeys(r.QueryGuid("id"));
            case "GET EngagementModule/IndividualRecipientReport":
                var journeyIds = Journeys(r.QueryGuid("businessEntityId")).Select(j => j.Id).ToHashSet();
                int month = r.QueryInt("month"), year = r.QueryInt("year");
                var received = TableOf(typeof(JourneySendView)).Created;
                return new IndividualRecipientReport
                {
                    TraceIds = All<JourneySendView>().Where(s => journeyIds.Contains(s.ChildJourneyId)
                        && received[s.Id].Month == month && received[s.Id].Year == year).Select(s => s.Id).ToList()
                };
            case "GET EngagementModule/UnmaskFirstName":
                return Find<JourneySendView>(r.QueryGuid("traceId"))?.FirstName;
            case "GET EngagementModule/UnmaskPhoneNumber":
                return Find<JourneySendView>(r.QueryGuid("traceId"))?.PhoneNumber;
            case "POST EngagementModule/AuthorizeBoldBiReport":
                var embed = r.Body<BoldBIEmbedRequest>();
                var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(embedSecret), Encoding.UTF8.GetBytes(embed.embedQuerString ?? string.Empty));
                return $"{embed.dashboardServerApiUrl}?{embed.embedQuerString}&embed_signature={Convert.ToBase64String(signature)}";
            case "GET PhoneNumberValidation/":
                var number = Regex.Replace(r.Query("phoneNumber"), @"[\s\-.()\[\]]", string.Empty);
                return Regex.IsMatch(number.StartsWith('+') ? number[1..] : number, @"^\d{10,15}$");
            case "GET ApxSFUser/GetByEmail":
                var email = r.Query("email");
                return All<ApxSFUser>().FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }
        return RecordRoute(r);
    }

    /// <summary>
    /// The routes every record type has: add or update, get, delete, lists, revisions and tags.
    /// </summary>
    private object? RecordRoute(Request r)
    {
        if (!RecordTypes.TryGetValue(r.Controller, out var type))
            throw new Reply(404, $"There is no controller {r.Controller}");
        var table = TableOf(type);
        switch ($"{r.Method} {r.Action}")
        {
            case "POST ":
                return Save(r.Body(type));
            case "GET ":
                return table.Rows.GetValueOrDefault(r.QueryGuid("id"));
            case "DELETE ":
                if (!table.Rows.Remove(r.QueryGuid("id"), out var deleted))
                    return false;
                table.Deletes.Add(deleted);
                return true;
            case "GET ListAll":
                return TypedList(type, table.Rows.Values);
            case "GET GetAllByCreatedDay":
                int month = r.QueryInt("month"), day = r.QueryInt("day"), year = r.QueryInt("year");
                return TypedList(type, table.Rows.Values.Where(m =>
                {
                    var created = table.Created[((IGloballyUnique)m).Id];
                    return created.Month == month && created.Day == day && created.Year == year;
                }));
            case "GET GetRevisionHistory":
                return TypedList(type, table.History.GetValueOrDefault(r.QueryGuid("id")) ?? new List<object>());
            case "GET GetRevisionDeletes":
                return TypedList(type, table.Deletes);
            case "POST AddTag":
                var tag = r.Body<EngageTag>();
                if (tag.Id == Guid.Empty)
                    tag.Id = Guid.NewGuid();
                table.Tags.RemoveAll(t => t.Id == tag.Id);
                table.Tags.Add(tag);
                return tag;
            case "GET ListAllTags":
                return table.Tags.ToList();
            case "GET GetTagsForItem":
                var itemId = r.QueryGuid("itemId");
                return table.Tags.Where(t => t.ItemId == itemId).ToList();
            case "POST RemoveTag":
                var tagId = r.QueryGuid("tagToDeleteId");
                return table.Tags.RemoveAll(t => t.Id == tagId) > 0;
            case "GET TagExists":
                var (existsItemId, existsTag, existsTypeId) = (r.QueryGuid("itemId"), r.Query("tag"), r.QueryGuid("typeId"));
                return table.Tags.Any(t => t.ItemId == existsItemId && t.Tag == existsTag && t.TypeId == existsTypeId);
            case "GET FindByTag":
                var (findTag, findTypeId) = (r.Query("tag"), r.QueryGuid("typeId"));
                var tagged = table.Tags.Where(t => t.Tag == findTag && t.TypeId == findTypeId).Select(t => t.ItemId).ToHashSet();
                return TypedList(type, table.Rows.Values.Where(m => tagged.Contains(((IGloballyUnique)m).Id)));
        }
        throw new Reply(404, $"There is no route {r.Method} {r.Controller}/{r.Action}");
    }

    /// <summary>
    /// Adds or updates a record: an empty Id gets a new one, the first store stamps the created
    /// time (UTC) and an update keeps the replaced copy in the record's revision history.
    /// </summary>
    private object Save(object model)
    {
        var record = (IGloballyUnique)model;
        var table = TableOf(model.GetType());
        if (record.Id == Guid.Empty)
            record.Id = Guid.NewGuid();
        table.Created.TryAdd(record.Id, DateTime.UtcNow);
        if (table.Rows.TryGetValue(record.Id, out var replaced))
        {
            if (!table.History.ContainsKey(record.Id))
                table.History[record.Id] = new List<object>();
            table.History[record.Id].Add(replaced);
        }
        table.Rows[record.Id] = model;
        return model;
    }

    private Table TableOf(Type type)
    {
        if (!tables.TryGetValue(type, out var table))
            tables[type] = table = new Table();
        return table;
    }

    private IEnumerable<T> All<T>() => TableOf(typeof(T)).Rows.Values.Cast<T>();

    private T? Find<T>(Guid id) where T : class => TableOf(typeof(T)).Rows.GetValueOrDefault(id) as T;

    private static IList TypedList(Type type, IEnumerable<object> items)
    {
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
        foreach (var item in items)
            list.Add(item);
        return list;
    }

    private List<PlannedOutageRecord> ActiveOutages() =>
        All<PlannedOutageRecord>().Where(o => o.Starts < DateTime.UtcNow && DateTime.UtcNow < o.Ends).ToList();

    private List<ChildJourney> Journeys(Guid businessEntityId) =>
        All<ChildJourney>().Where(j => j.BusinessEntityId == businessEntityId).ToList();

    private FormView? FormFor(Guid childJourneyId) => All<FormView>().FirstOrDefault(f => f.ChildJourneyId == childJourneyId);

    private SFUserView? View(SFUser? user, SFUserViewRequest request) => user == null ? null : new SFUserView
    {
        User = user,
        Roles = request.IncludeRoles ? All<UserRoleClaim>().Where(c => c.UserId == user.Id).ToList() : new List<UserRoleClaim>()
    };

    /// <summary>
    /// The signed-in user: the stored SFUser whose Id is the bearer token.
    /// </summary>
    private SFUser Caller(Request r)
    {
        var header = r.Http.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ") && Guid.TryParse(header["Bearer ".Length..], out var id) && Find<SFUser>(id) is SFUser user)
            return user;
        throw new Reply(401, "Not signed in");
    }

    private record Request(HttpContext Http, string Controller, string Action, SerializationType Format, string Text)
    {
        public string Method => Http.Request.Method;

        public string Query(string name) => Http.Request.Query[name].ToString();

        public Guid QueryGuid(string name) =>
            Guid.TryParse(Query(name), out var value) ? value : throw new Reply(400, $"{name} is not a Guid");

        public int QueryInt(string name) =>
            int.TryParse(Query(name), out var value) ? value : throw new Reply(400, $"{name} is not a number");

        public T Body<T>() => (T)Body(typeof(T));

        public object Body(Type type)
        {
            try
            {
                return SerializationHelper.Deserialize(Text, type, Format) ?? throw new FormatException();
            }
            catch (Exception)
            {
                throw new Reply(400, $"The body is not a {type.Name}");
            }
        }
    }
}
