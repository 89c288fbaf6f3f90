/*
 * Exposes one facade over a shared SFApiCore. Generic entity, tag and revision calls go to an
 * SFBasicApiCrudOperationsCore built on that core, and user-view calls go through the
 * ClarityClient. The remaining controller calls build a URL from ApiRoot and run it through the
 * core's Execute methods. Every sub-client is built from the same SFApiCore instance. Many GET
 * wrappers replace a null result with an empty list or a new object, while the raw-response
 * methods return the HttpResponseMessage after Core.CheckAccess.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Engage.Core.Helpers;
using Engage.ServiceFabric.Api.Client.ApiClientParts;
using Engage.ServiceFabric.Api.Client.ApiClientParts.ControllerClients;

namespace Engage.Core.Data.Shared
{
    public class SFBasicApiClient
    {
        /// <summary>
        /// Config and ApiRoot are read through Core on each access rather than copied, so they
        /// follow whatever Core holds.
        /// </summary>
        public SFApiClientConfig Config => Core.Config;
        public SFApiCore Core { get; private set; }
        internal SFBasicApiCrudOperationsCore BaseControllerBasicOperations { get; private set; }

        public string ApiRoot => Config.ApiRoot;

        #region Constructor

        /// <summary>
        /// Core must be assigned before the CRUD helper is built, because that helper receives
        /// Core. The three sub-clients get apiCore directly, which is the same instance.
        /// </summary>
        public SFBasicApiClient(SFApiCore apiCore)
        {
            Core = apiCore;
            BaseControllerBasicOperations = new SFBasicApiCrudOperationsCore(Core);

            ApxUsers = new ApxSFUserClient(apiCore);
            Clarity = new ClarityClient(apiCore);
            Engagement = new EngagementModuleClient(apiCore);
        }

        public ApxSFUserClient ApxUsers { get; private set; }

        public ClarityClient Clarity { get; private set; }

        public EngagementModuleClient Engagement { get; private set; }
        #endregion Constructor

        #region Helper Methods
        /// <summary>
        /// The bearer-token client comes from Core, and SFBasicApi.GetClientWithBearerToken reaches
        /// it through this method.
        /// </summary>
        public Task<HttpClient> GetClientWithBearerToken() => Core.GetClientWithBearerToken();

        /// <summary>
        /// Unlike the typed wrappers below, this takes a path the caller has built and exposes the
        /// bypassPlannedOutageCheck flag. All arguments reach Core unchanged.
        /// </summary>
        public Task<TModel> GetFromPathAsync<TModel>(
            string path,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown,
            bool bypassPlannedOutageCheck = false)
        {
            return Core.GetFromPathAsync<TModel>(path, outageChecks, serializationType, bypassPlannedOutageCheck);
        }

        #endregion Helper Methods

        #region GloballyUniqueController

        #region Create/Update

        /// <summary>
        /// The create, delete, find and tag wrappers in the next regions add no logic. Each passes
        /// its arguments, with outageChecks and serializationType defaulting to null and Unknown,
        /// straight to the matching BaseControllerBasicOperations method.
        /// </summary>
        public Task<TModel> AddOrUpdateAsync<TModel>(
            TModel model,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
            where TModel : IGloballyUnique
        {
            return BaseControllerBasicOperations.AddOrUpdateAsync(model, outageChecks, serializationType);
        }

        /// <summary>
        /// Adds a tag for the given entity. Tag is an Engage tag
        /// </summary>
        /// <typeparam name="TModel">The type of the target entity</typeparam>
        /// <param name="tag">The Engage Tag to add</param>
        /// <param name="outageChecks">List of features. For 401 error handler to use</param>
        /// <param name="serializationType">The Serialization Type. Default Unknown</param>
        /// <returns>The tag added</returns>
        public Task<EngageTag> AddTag<TModel>(
            EngageTag tag,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.AddTagAsync<TModel>(tag, outageChecks, serializationType);
        }

        #endregion Create/Update

        #region Delete

        /// <summary>
        /// There are two delete overloads. This one works by id for any TModel, while the next
        /// takes the model itself and requires TModel to implement IGloballyUnique.
        /// </summary>
        public Task<bool> DeleteAsync<TModel>(
            Guid id,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.DeleteAsync<TModel>(id, outageChecks, serializationType);
        }

        public Task<bool> DeleteAsync<TModel>(
            TModel model,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
            where TModel : IGloballyUnique
        {
            return BaseControllerBasicOperations.DeleteAsync(model, outageChecks, serializationType);
        }
        #endregion Delete

        #region Find/Get

        /// <summary>
        /// typeId travels with the tag text, so the same tag can be looked up under different type
        /// ids.
        /// </summary>
        public Task<List<TModel>> FindByTag<TModel>(
            string tag,
            Guid typeId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.FindByTagAsync<TModel>(tag, typeId, outageChecks, serializationType);
        }

        public Task<List<TModel>> GetAllAsync<TModel>(
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.GetAllAsync<TModel>(outageChecks, serializationType);
        }

        /// <summary>
        /// month, day and year are forwarded in that order, and nothing here checks that they form
        /// a valid date.
        /// </summary>
        public Task<List<TModel>> GetAllModelsByCreatedDayAsync<TModel>(
            int month, int day, int year,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.GetAllModelsByCreatedDayAsync<TModel>(
                month, day, year, outageChecks, serializationType);
        }

        public Task<List<EngageTag>> GetAllTagsAsync<TModel>(
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.GetAllTagsAsync<TModel>(outageChecks, serializationType);
        }

        public Task<TModel> GetAsync<TModel>(
            Guid id,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
            where TModel : IGloballyUnique
        {
            return BaseControllerBasicOperations.GetAsync<TModel>(id, outageChecks, serializationType);
        }

        /// <summary>
        /// Turns TModel into its Type and calls the Type-based helper, so this overload and the
        /// next reach the same operation. The IGloballyUnique constraint applies only to this
        /// generic form.
        /// </summary>
        public Task<List<TArchive>> GetRevisionDeletesAsync<TArchive, TModel>(
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
            where TModel : IGloballyUnique
        {
            return BaseControllerBasicOperations.GetRevisionDeletesAsync<TArchive>(typeof(TModel), outageChecks, serializationType);
        }

        public Task<List<TArchive>> GetRevisionDeletesAsync<TArchive>(
            Type modelType,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.GetRevisionDeletesAsync<TArchive>(modelType, outageChecks, serializationType);
        }

        /// <summary>
        /// Unlike the deletes pair, this generic form passes TModel on as a type argument rather
        /// than as typeof(TModel), so the two history overloads call different helper methods.
        /// </summary>
        public Task<List<TArchive>> GetRevisionHistoryAsync<TArchive, TModel>(
            Guid id,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
            where TModel : IGloballyUnique
        {
            return BaseControllerBasicOperations.GetRevisionHistoryAsync<TArchive, TModel>(id, outageChecks, serializationType);
        }

        public Task<List<TArchive>> GetRevisionHistoryAsync<TArchive>(
            Type modelType,
            Guid id,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.GetRevisionHistoryAsync<TArchive>(modelType, id, outageChecks, serializationType);
        }

        /// <summary>
        /// Get all tags for an entity. Tag is an Engage tag
        /// </summary>
        /// <typeparam name="TModel">The type of the target entity</typeparam>
        /// <param name="itemId">The id of the target entity</param>
        /// <param name="outageChecks">List of features. For 401 error handler to use</param>
        /// <param name="serializationType">The Serialization Type. Default Unknown</param>
        /// <returns>A list of the tags added</returns>
        public Task<List<EngageTag>> GetTagsForItem<TModel>(
            Guid itemId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.GetTagsForItemAsync<TModel>(itemId, outageChecks, serializationType);
        }

        #endregion Find/Get

        #region Update Tags

        /// <summary>
        /// Removes a tag for a given entity. Tag is an Engage tag.
        /// </summary>
        /// <typeparam name="TModel">The type of the target entity</typeparam>
        /// <param name="tagToDeleteId">The id of the tag record to delete</param>
        /// <param name="outageChecks">List of features. For 401 error handler to use</param>
        /// <param name="serializationType">The Serialization Type. Default Unknown</param>
        /// <returns>A value indicating whether the tag was removed</returns>
        public Task<bool> RemoveTag<TModel>(
            Guid tagToDeleteId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.RemoveTagAsync<TModel>(tagToDeleteId, outageChecks, serializationType);
        }

        /// <summary>
        /// Checks if a Tag exists for a given entity. Tag is an Engage tag
        /// </summary>
        /// <typeparam name="TModel">The type of the target entity</typeparam>
        /// <param name="itemId">The id of the target entity</param>
        /// <param name="tag">The text of the Engage tag</param>
        /// <param name="outageChecks">List of features. For 401 error handler to use</param>
        /// <param name="serializationType">The Serialization Type. Default Unknown</param>
        /// <returns>A value indicating whether the tag already exists</returns>
        public Task<bool> DoesTagExist<TModel>(
            Guid itemId,
            string tag,
            Guid typeId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            return BaseControllerBasicOperations.DoesTagExistAsync<TModel>(itemId, tag, typeId, outageChecks, serializationType);
        }

        #endregion Update Tags

        #endregion GloballyUniqueControllerr

        #region PlannedOutageController
        /// <summary>
        /// Each of the dashboard outage lookups sends an empty feature list and sets
        /// bypassPlannedOutageCheck, so any outageChecks the caller might use elsewhere play no
        /// part here.
        /// </summary>
        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<List<PlannedOutageRecord>> GetActivePlannedOutagesByAppAsync(
            string appPrefix,
            SerializationType serializationType = SerializationType.Unknown)
        {
            // The prefix is URL-encoded before it goes into the query, so "my app" becomes
            // "my+app". The whole URL then passes through Core.ApplySerializationToUrl for the
            // chosen type.
            string url = $"{Core.ApiRoot}/api/{SFControllerNames.PlannedOutage}/GetAllActiveByApp?applicationStartsWith={HttpUtility.UrlEncode(appPrefix)}";
            url = Core.ApplySerializationToUrl(url, serializationType);

            // A null result becomes an empty list, so callers of this lookup never get null.
            return await Core.ExecuteGet<List<PlannedOutageRecord>>(
                url,
                new List<PlannedOutageFeature>(),
                serializationType,
                bypassPlannedOutageCheck: true)
                ?? new List<PlannedOutageRecord>();
        }

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public Task<List<PlannedOutageRecord>> GetActivePlannedOutagesByAppAsync(
            PlannedOutageFeature feature,
            SerializationType serializationType = SerializationType.Unknown)
        {
            // The feature's ToString text is used as the application prefix.
            return GetActivePlannedOutagesByAppAsync(feature.ToString(), serializationType);
        }

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<List<PlannedOutageRecord>> GetAllActivePlannedOutagesAsync(
            SerializationType serializationType = SerializationType.Unknown)
        {
            // This follows the same request pattern as the by-app lookup, but without a query
            // string.
            string url = Core.ApiRoot + $"/api/{SFControllerNames.PlannedOutage}/GetAllActive";
            url = Core.ApplySerializationToUrl(url, serializationType);

            return await Core.ExecuteGet<List<PlannedOutageRecord>>(
                url,
                new List<PlannedOutageFeature>(),
                serializationType,
                bypassPlannedOutageCheck: true)
                ?? new List<PlannedOutageRecord>();
        }

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<PlannedOutageRecord> GetPlannedOutageById(
            Guid id,
            SerializationType serializationType = SerializationType.Unknown)
        {
            string url = $"{Core.ApiRoot}/api/{SFControllerNames.PlannedOutage}/GetById?id={id}";
            url = Core.ApplySerializationToUrl(url, serializationType);

            // A null result becomes a new PlannedOutageRecord, so a missing record cannot be told
            // apart by a null check.
            return await Core.ExecuteGet<PlannedOutageRecord>(
                url,
                new List<PlannedOutageFeature>(),
                serializationType,
                bypassPlannedOutageCheck: true)
                ?? new PlannedOutageRecord();
        }

        #endregion PlannedOutageController

        #region SFUserController
        /// <summary>
        /// This delegates to the ClarityClient created in the constructor rather than to the CRUD
        /// helper.
        /// </summary>
        public Task<SFUserView> GetMyUserViewAsync(
            SFUserViewRequest viewRequest,
            bool skipHandleNoAuth = false,
            List<PlannedOutageFeature>? outageChecks = null)
        {
            return Clarity.GetMyUserView(viewRequest, skipHandleNoAuth, outageChecks);
        }

        public async Task<AllUserInfo> GetMyUserInfoAsync(
            bool skipHandleNoAuth = false,
            List<PlannedOutageFeature>? outageChecks = null)
        {
            AllUserInfo result;
            // The path never passes through ApplySerializationToUrl, and both branches read the
            // body as DataContract, whatever serialization other calls use.
            var path = Core.ApiRoot + "/api/SFUser/my";

            // With skipHandleNoAuth set, the request skips ExecuteGet and is sent directly on the
            // bearer-token client, so outageChecks are ignored. This branch returns null for a
            // non-success status or an empty body, while the other branch never returns null.
            if (skipHandleNoAuth)
            {
                var client = await Core.GetClientWithBearerToken();
                var response = await client.GetAsync(path);

                if (response.IsSuccessStatusCode)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(message))
                    {
                        return null;
                    }
                    else
                    {
                        // Only a success status with a non-empty body reaches deserialization.
                        // Every other case falls through to a null return.
                        return SerializationHelper.Deserialize<AllUserInfo>(message, SerializationType.DataContract);
                    }
                }

                return null;
            }
            else
            {
                // Here ExecuteGet runs the request with outageChecks, and a null result becomes a
                // new AllUserInfo.
                result = await Core.ExecuteGet<AllUserInfo>(path, outageChecks, SerializationType.DataContract)
                    ?? new AllUserInfo();
            }

            return result;
        }


        public async Task<List<UserRoleClaim>> GetMyRolesAsync(
            List<PlannedOutageFeature>? outageChecks = null)
        {
            var path = Core.ApiRoot + "/api/SFUser/MyRoles";

            // Serialization is fixed to DataContract with no URL adjustment, and a null result
            // becomes an empty list.
            return await Core.ExecuteGet<List<UserRoleClaim>>(path, outageChecks, SerializationType.DataContract)
                ?? new List<UserRoleClaim>();
        }

        #endregion SFUserController

        #region UserBehaviorController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<bool> LogUserBehaviorAsync(
            UserBehaviorRecord model,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            // The controller segment comes from the type name, giving
            // "/api/UserBehaviorRecord/log". The bool result comes straight from ExecutePost.
            string url = Core.ApiRoot + $"/api/{typeof(UserBehaviorRecord).Name}/log";

            return await Core.ExecutePost<bool>(
                Core.ApplySerializationToUrl(url, serializationType), 
                model, outageChecks, serializationType);
        }

        #endregion UserBehaviorController

        #region SFUserController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<HttpResponseMessage> AddOrUpdateTempAsync<TModel>(
            TModel model,
            SerializationType serializationType = SerializationType.Unknown,
            List<PlannedOutageFeature>? outageChecks = null)
        {
            // The controller segment is typeof(TModel).Name, so a TModel named SFUser posts to
            // "/api/SFUser".
            string url = ApiRoot + $"/api/{typeof(TModel).Name}";
            var response = await Core.ExecuteAndGetHttpResponse(
                HttpMethod.Post,
                Core.ApplySerializationToUrl(url, serializationType),
                model,
                outageChecks,
                serializationType);
            // The response is returned only after Core.CheckAccess completes, so anything it
            // throws reaches the caller in place of the response. SubmitPushPortal, TempDeleteUser
            // and AddOrUpdateBusinessEntityAsync end the same way.
            await Core.CheckAccess(response);
            return response;
        }
        #endregion SFUserController

        #region PushPortalController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<FormView?> GetPortalForm(
            Guid childJourneyId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            // The childJourneyId argument is sent under the query name childCampaignId.
            string url = $"{ApiRoot}/api/PushPortalForm?childCampaignId={childJourneyId}";
            url = Core.ApplySerializationToUrl(url, serializationType);

            // There is no fallback here, so the nullable FormView result may be null.
            return await Core.ExecuteGet<FormView>(url, outageChecks, serializationType);
        }

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<HttpResponseMessage> SubmitPushPortal(
            PushPortalView portalView,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            string url = ApiRoot + "/api/PushPortalForm/PushPortalSubmit";
            url = Core.ApplySerializationToUrl(url, serializationType);

            var response = await Core.ExecuteAndGetHttpResponse(
                HttpMethod.Post,
                url,
                portalView,
                outageChecks,
                serializationType);

            await Core.CheckAccess(response);
            return response;
        }

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<HttpResponseMessage> TempDeleteUser(
            Guid id,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            string url = $"{ApiRoot}/api/SFUser?id={id}";
            url = Core.ApplySerializationToUrl(url, serializationType);

            // DELETE is sent with a null body, and the id travels only in the query string.
            var response = await Core.ExecuteAndGetHttpResponse(
                HttpMethod.Delete,
                url,
                null,
                outageChecks,
                serializationType);
            await Core.CheckAccess(response);
            return response;
        }

        #endregion PushPortalController

        #region ReportingController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<List<ReportDataSetModel>> GetReportingDataForEntity(
            Guid businessEntityId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            string url = $"{ApiRoot}/api/Reports/ReportByEntityId?id={businessEntityId}";
            url = Core.ApplySerializationToUrl(url, serializationType);

            // A null result becomes an empty list, the same pattern as
            // GetJourneysByBusinessEntityId.
            return await Core.ExecuteGet<List<ReportDataSetModel>>(url, outageChecks, serializationType)
                ?? new List<ReportDataSetModel>();
        }


        #endregion ReportingController

        #region BusinessEntityController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<HttpResponseMessage> AddOrUpdateBusinessEntityAsync(
            BusinessEntity businessEntity,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            string url = ApiRoot + "/api/BusinessEntity";
            url = Core.ApplySerializationToUrl(url, serializationType);

            var response = await Core.ExecuteAndGetHttpResponse(
                HttpMethod.Post,
                url,
                businessEntity,
                outageChecks,
                serializationType);

            await Core.CheckAccess(response);
            return response;
        }


        #endregion BusinessEntityController

        #region ChildJourneyController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<List<ChildJourney>> GetJourneysByBusinessEntityId(
            Guid entityId,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            string url = $"{ApiRoot}/api/ChildJourney/GetAllByBusinessEntityId?id={entityId}";
            url = Core.ApplySerializationToUrl(url, serializationType);

            return await Core.ExecuteGet<List<ChildJourney>>(url, outageChecks, serializationType)
                ?? new List<ChildJourney>();
        }


        #endregion ChildJourneyController

        #region PhoneNumberController

        [Obsolete("This method is only for the dashboard and will eventually go away once dashaboard is retired")]
        public async Task<bool> ValidatePhoneNumber(
            string phoneNumber,
            List<PlannedOutageFeature>? outageChecks = null,
            SerializationType serializationType = SerializationType.Unknown)
        {
            // The number is URL-encoded before the serialization step, so "+1 555" becomes
            // "%2b1+555".
            string url = ApiRoot + "/api/PhoneNumberValidation?phoneNumber=" + HttpUtility.UrlEncode(phoneNumber);
            url = Core.ApplySerializationToUrl(url, serializationType);

            // The bool comes straight from ExecuteGet with no fallback value.
            return await Core.ExecuteGet<bool>(url, outageChecks, serializationType);
        }

        #endregion PhoneNumberController
    }
}
