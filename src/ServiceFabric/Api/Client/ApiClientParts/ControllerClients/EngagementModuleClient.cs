/*
 * Wraps the EngagementModule controller's HTTP endpoints as typed async methods. Each method
 * builds a URL from Core.ApiRoot, a route and query parameters, runs it through
 * Core.ApplySerializationToUrl, and sends it with Core.ExecuteGet or Core.ExecutePost.
 * AuthorizeBoldBiReport is the only method that replaces a NotSet serialization type with Json;
 * the others pass the caller's value on unchanged. Null results from Core become an empty list,
 * string.Empty or a new model instance, while the bool from SubmitPushPortal is returned as it
 * comes. The class holds no state other than the SFApiCore it is given.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static Engage.Core.Helpers.SerializationHelper;
using Engage.Core.Data.Shared;

namespace Engage.ServiceFabric.Api.Client.ApiClientParts.ControllerClients
{
    public class EngagementModuleClient
    {
        /// <summary>
        /// Assigned by the constructor; every method depends on it for the API root and for
        /// executing requests.
        /// </summary>
        internal SFApiCore Core { get; set; }

        public EngagementModuleClient(SFApiCore core) { Core = core; }

        public async Task<FormView> GetPushPortal(Guid childJourneyId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            var url = $"{Core.ApiRoot}/api/EngagementModule/GetPushPortal?childJourneyId={childJourneyId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<FormView?>(url, outageChecks, serializationType)
                ?? new FormView();
        }

        /// <summary>
        /// The return type is nullable, but a null from Core is replaced by a new
        /// PushPortalCampaignList, so this method never returns null.
        /// </summary>
        public async Task<PushPortalCampaignList?> GetPushPortalsForEntityId(Guid entityId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            var url = $"{Core.ApiRoot}/api/EngagementModule/GetPushPortalsForEntityId?id={entityId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<PushPortalCampaignList?>(url, outageChecks, serializationType)
                ?? new PushPortalCampaignList();
        }

        public async Task<bool> SubmitPushPortal(JourneySendView sendView, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            var url = Core.ApiRoot + "/api/EngagementModule/SubmitPushPortal";
            url = Core.ApplySerializationToUrl(url, serializationType);
            // The send view is posted as the request body, and the endpoint's bool is returned
            // directly with no fallback.
            return await Core.ExecutePost<bool>(url, sendView, outageChecks, serializationType);
        }


        public async Task<List<ReportDataSetModel>> GetSubscriberDataReportsByEntityId(Guid entityId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            // The route is SubscriberDataReportsByEntityId, without the Get prefix that the method
            // name has, and the entity goes in as the id query parameter.
            var url = $"{Core.ApiRoot}/api/EngagementModule/SubscriberDataReportsByEntityId?id={entityId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<List<ReportDataSetModel>?>(url, outageChecks, serializationType)
                ?? new List<ReportDataSetModel>();
        }

        public async Task<string> AuthorizeBoldBiReport(BoldBIEmbedRequest embedRequest, string SelectedBusinessEntityId, LocalizationLanguageCode localizationCode, SFUserViewRequest viewRequest, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            // The business entity id and the localization code's enum text go into the query
            // string, embedRequest is posted as the body, and a null result becomes string.Empty.
            var url = $"{Core.ApiRoot}/api/EngagementModule/AuthorizeBoldBiReport?SelectedBusinessEntityId={SelectedBusinessEntityId}&localizationLanguageCode={localizationCode}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecutePost<string?>(url, embedRequest, outageChecks, serializationType)
                ?? string.Empty;
        }

        public async Task<IndividualRecipientReport> IndividualRecipientReport(Guid businessEntityId, byte month, int year, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            // month is a byte and is inserted as a plain number, so month 7 is sent as month=7;
            // nothing here checks its range, so any value from 0 to 255 goes through as given.
            var url = $"{Core.ApiRoot}/api/EngagementModule/IndividualRecipientReport?businessEntityId={businessEntityId}&month={month}&year={year}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<IndividualRecipientReport?>(url, outageChecks, serializationType)
                ?? new IndividualRecipientReport();
        }

        public async Task<string> UnmaskFirstName(Guid traceId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            // Sends traceId as the only query parameter and returns the server's string, or
            // string.Empty when Core yields null.
            var url = $"{Core.ApiRoot}/api/EngagementModule/UnmaskFirstName?traceId={traceId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<string?>(url, outageChecks, serializationType)
                ?? string.Empty;
        }

        public async Task<string> UnmaskPhoneNumber(Guid traceId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            // Has the same shape as UnmaskFirstName and differs only in the route.
            var url = $"{Core.ApiRoot}/api/EngagementModule/UnmaskPhoneNumber?traceId={traceId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<string?>(url, outageChecks, serializationType)
                ?? string.Empty;
        }

        public async Task<List<ChildJourney>> GetChildJourneysByEntityId(Guid entityId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            // Sends the entity as the id query parameter like the other entity lookups here, and
            // falls back to an empty list.
            var url = $"{Core.ApiRoot}/api/EngagementModule/GetChildJourneysByEntityId?id={entityId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<List<ChildJourney>?>(url, outageChecks, serializationType)
                ?? new List<ChildJourney>();
        }
    }
}
