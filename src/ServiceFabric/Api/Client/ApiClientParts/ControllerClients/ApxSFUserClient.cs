/*
 * Calls the ApxSFUser endpoints through a shared SFApiCore: each method builds a URL under
 * Core.ApiRoot, lets the core append the serialization choice, and runs a GET or POST. A None
 * serialization type becomes Json before the URL is built, so the URL and the request use the same
 * format. After an add or update, the SFRepos caches for UserInviteRecord and SFUser are cleared.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Engage.Core.Data.Shared;

namespace Engage.ServiceFabric.Api.Client.ApiClientParts.ControllerClients
{
    public class ApxSFUserClient
    {
        internal SFApiCore Core { get; set; }

        public ApxSFUserClient(SFApiCore core) 
        {
            Core = core;
        }

        public async Task<ApxSFUser?> GetAsync(Guid userId, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
        {
            if (serializationType == SerializationType.None) serializationType = SerializationType.Json;

            var url = $"{Core.ApiRoot}/api/ApxSFUser?id={userId}";

            url = Core.ApplySerializationToUrl(url, serializationType);

            return await Core.ExecuteGet<ApxSFUser>(url, outageChecks, serializationType, false);
        }

        public async Task<ApxSFUser?> GetByEmailAsync(string email, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
        {
            if (serializationType == SerializationType.None) serializationType = SerializationType.Json;

            // The email is URL-encoded, so characters such as + or @ keep their meaning in the
            // query string; the Guid in GetAsync needs no encoding.
            var url = $"{Core.ApiRoot}/api/ApxSFUser/GetByEmail?email={HttpUtility.UrlEncode(email)}";

            url = Core.ApplySerializationToUrl(url, serializationType);

            return await Core.ExecuteGet<ApxSFUser>(url, outageChecks, serializationType, false);
        }

        public async Task<ApxSFUser?> AddOrUpdateAsync(ApxSFUser? user, List<PlannedOutageFeature>? outageChecks = null, SerializationType serializationType = SerializationType.None)
        {
            if (serializationType == SerializationType.None) serializationType = SerializationType.Json;

            var url = $"{Core.ApiRoot}/api/ApxSFUser";

            url = Core.ApplySerializationToUrl(url, serializationType);

            var result = await Core.ExecutePost<ApxSFUser>(url, user, outageChecks, serializationType, false);

            // clear any cached items to make sure we have up to date entries in all caches
            SFRepos.ClearCache<UserInviteRecord>();
            // The clearing runs only if the awaited post did not throw; ClearCache<T> also creates
            // and registers either repository if it was not set up yet.
            SFRepos.ClearCache<SFUser>();

            return result;
        }
    }
}
