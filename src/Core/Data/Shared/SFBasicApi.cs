/*
 * Holds one process-wide SFBasicApiClient in a static field, which every Setup overload fills by
 * building an SFApiCore from its arguments. Setup must run before Client or
 * GetClientWithBearerToken is used, and each later Setup call replaces the client for all callers.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Engage.ServiceFabric.Api.Client.ApiClientParts;
using Engage.ServiceFabric.Api.Client.ApiClientParts.ControllerClients;

namespace Engage.Core.Data.Shared
{
    public static class SFBasicApi
    {
        private static SFBasicApiClient client;

        /// <summary>
        /// Before any Setup call, reading Client throws ArgumentNullException instead of returning
        /// null.
        /// </summary>
        public static SFBasicApiClient Client => client ?? throw new ArgumentNullException("The client has not been setup. Use SFBasicApi.Setup to configure the client");

        public static void Setup(SFApiCore apiCore)
        {
            client = new SFBasicApiClient(apiCore);
        }

        public static void Setup(SFApiClientConfig config)
        {
            Setup(new SFApiCore(config));
        }

        public static void Setup(string apiRoot)
        {
            Setup(new SFApiCore(new SFApiClientConfig(apiRoot)));
        }

        /// <summary>
        /// getClient and handleNotAuthenticated default to null and are handed to SFApiClientConfig
        /// as given.
        /// </summary>
        public static void Setup(
            string apiRoot,
            Func<Task<string>> getBearerToken,
            Func<Task<HttpClient>> getClient = null,
            Func<Task<NotAuthorizedHandledInfo>> handleNotAuthenticated = null)
        {
            Setup(new SFApiCore(new SFApiClientConfig(
                apiRoot,
                getBearerToken,
                getClient,
                handleNotAuthenticated: handleNotAuthenticated)));
        }

        public static Task<HttpClient> GetClientWithBearerToken() => Client.GetClientWithBearerToken();
    }
}
