namespace Engage.Core.Helpers
{
    /// <summary>
    /// One HttpClient for the process, used when the config gives no GetClient.
    /// </summary>
    public static class SharedHttpClient
    {
        public static HttpClient Client { get; } = new HttpClient();
    }
}
