/*
 * Wraps the Clarity controller's HTTP endpoints as typed async methods. Each method builds a URL
 * from Core.ApiRoot, a route and a query string, passes it through Core.ApplySerializationToUrl,
 * and sends it with Core's ExecuteGet, ExecutePost or ExecuteGetWithBody. Most methods replace a
 * NotSet serialization type with Json first, but the two LogUserEvent methods pass the caller's
 * value on unchanged. When Core yields null on its normal path, list, string and view results fall
 * back to an empty list, string.Empty or a new SFUserView. The class holds no state other than the
 * SFApiCore it is given.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static Engage.Core.Helpers.SerializationHelper;
using Engage.Core.Data.Shared;
using System.Web;

namespace Engage.ServiceFabric.Api.Client.ApiClientParts.ControllerClients
{
    public class ClarityClient
    {
        /// <summary>
        /// Set by the constructor and used by every method for the API root, URL serialization and
        /// request execution.
        /// </summary>
        internal SFApiCore Core { get; set; }

        public ClarityClient(SFApiCore core) { Core = core; }

        public async Task<List<LocalizationKeyValues>> GetLocalizationsForApplication(string applicationTag, LocalizationLanguageCode localizationCode = 0, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            // applicationTag is URL-encoded so characters such as & or spaces can't split the
            // query string; localizationCode is written in the enum's text form and defaults to
            // the enum's zero value.
            var url = $"{Core.ApiRoot}/api/Clarity/GetLocalizationsForApplication?applicationTag={HttpUtility.UrlEncode(applicationTag)}&localizationCode={localizationCode}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            // A null result from Core becomes an empty list, so callers can enumerate it without a
            // null check.
            return await Core.ExecuteGet<List<LocalizationKeyValues>?>(url, outageChecks, serializationType)
                ?? new List<LocalizationKeyValues>();
        }

        //This method is for those calls that need to be made by using the GET method but must pass an object into the body
        public async Task<bool> LogUserEventWithGet(UserBehaviorRecord record, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            // Uses the same endpoint as LogUserEvent, but sends a GET that carries the record in
            // its body through ExecuteGetWithBody; serializationType is not defaulted here, so
            // NotSet reaches ApplySerializationToUrl as given.
            var url = Core.ApiRoot + "/api/Clarity/LogUserEvent";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGetWithBody<bool>(url, record, outageChecks, serializationType);
        }

        public async Task<bool> LogUserEvent(UserBehaviorRecord record, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            var url = Core.ApiRoot + "/api/Clarity/LogUserEvent";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecutePost<bool>(url, record, outageChecks, serializationType);
        }

        public async Task<bool> AcceptTerms(List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;
            var url = Core.ApiRoot + "/api/Clarity/AcceptTerms";
            url = Core.ApplySerializationToUrl(url, serializationType);
            // The POST carries an empty string as its body, because this call has no payload of
            // its own.
            return await Core.ExecutePost<bool>(url, "", outageChecks, serializationType);
        }

        public async Task<SFUserView?> GetMyUserView(SFUserViewRequest viewRequest, bool skipHandleNoAuth = false, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            var url = Core.ApiRoot + "/api/Clarity/MyUserView";
            url = Core.ApplySerializationToUrl(url, serializationType);

            // With skipHandleNoAuth set, the request bypasses Core.ExecutePost: it takes a
            // bearer-token client from Core, serializes viewRequest itself and posts directly,
            // then returns null on a non-success status or an empty body instead of a new
            // SFUserView.
            if (skipHandleNoAuth)
            {
                var client = await Core.GetClientWithBearerToken();
                var httpPostData = Core.CreateHttpStringContent<SFUserViewRequest>(viewRequest, serializationType);
                var response = await client.PostAsync(url, httpPostData);
                if (response.IsSuccessStatusCode)
                {
                    var str = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(str))
                        return null;
                    // The body is deserialized with the same serialization type the request used,
                    // so a Json request expects a Json response.
                    return Deserialize<SFUserView>(str, serializationType);
                }
                return null;
            }

            // On this default path a null result becomes an empty SFUserView, so only the direct
            // path above can return null.
            return await Core.ExecutePost<SFUserView?>(url, viewRequest, outageChecks, serializationType)
                ?? new SFUserView();
        }

        public async Task<SFUserView> GetUserView(Guid userId, SFUserViewRequest viewRequest, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            // The Guid is written in its default hyphenated form, which needs no URL encoding;
            // viewRequest still goes in the POST body.
            var url = $"{Core.ApiRoot}/api/Clarity/GetUserView?userId={userId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecutePost<SFUserView?>(url, viewRequest, outageChecks, serializationType)
                ?? new SFUserView();
        }

        public async Task<List<SFUserView>> GetUserViewsForAccount(Guid accountId, SFUserViewRequest viewRequest, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            var url = $"{Core.ApiRoot}/api/Clarity/GetUserViewsForAccount?accountId={accountId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecutePost<List<SFUserView>?>(url, viewRequest, outageChecks, serializationType)
                ?? new List<SFUserView>();
        }

        public async Task<List<ListRecordItem>> GetUserJobTitles(List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            var url = Core.ApiRoot + "/api/Clarity/GetUserJobTitles";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<List<ListRecordItem>?>(url, outageChecks, serializationType)
                ?? new List<ListRecordItem>();
        }

        public async Task<string> GetImageLibraryUrl(Guid imageId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            var url = $"{Core.ApiRoot}/api/Clarity/GetImageLibraryUrl?imageId={imageId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            // A missing image URL comes back as string.Empty rather than null, so callers should
            // test for an empty string.
            return await Core.ExecuteGet<string?>(url, outageChecks, serializationType)
                ?? string.Empty;
        }

        public async Task<string> GetEntityHeaderLogoUrl(Guid entityId, List<PlannedOutageFeature> outageChecks = null, SerializationType serializationType = SerializationType.NotSet)
        {
            if (serializationType == SerializationType.NotSet)
                serializationType = SerializationType.Json;

            var url = $"{Core.ApiRoot}/api/Clarity/GetEntityHeaderLogoUrl?entityId={entityId}";
            url = Core.ApplySerializationToUrl(url, serializationType);
            return await Core.ExecuteGet<string?>(url, outageChecks, serializationType)
                ?? string.Empty;
        }
    }
}
