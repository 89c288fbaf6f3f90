namespace Engage.Core.Helpers
{
    /// <summary>
    /// One HttpClient for the process, used when the config gives no GetClient. Clients that carry
    /// a caller's bearer token are made over the same Handler, so they share its connections.
    /// </summary>
    public static class SharedHttpClient
    {
        public static HttpMessageHandler Handler { get; } = new SocketsHttpHandler();
        public static HttpClient Client { get; } = new HttpClient(Handler, false);
    }
}
