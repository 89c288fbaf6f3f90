namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// Request body carrying the dashboard embed query string and the server API URL to call.
    /// </summary>
    public class BoldBIEmbedRequest
    {
        /// <summary>
        /// Gets or sets the Embedded query string
        /// </summary>
        public string embedQuerString {get; set;}

        /// <summary>
        /// Gets or sets the Dashboard Server Rest API trigger url
        /// </summary>
        public string dashboardServerApiUrl {get; set;}
    }
}
