/*
 * Collects the inputs of one API request: the target URL, an optional JSON body, the planned
 * outage features and records that apply, and whether a planned outage was bypassed.
 */
using Engage.Core.Data.Shared.ServiceFabricRecords;

namespace Engage.Core.Data.Shared
{

    public class ApiRequestContext
    {
        public string Url { get; set; } = string.Empty;
        public string? JsonBody { get; set; }
        public List<PlannedOutageFeature> OutageFeatures { get; set; } = new List<PlannedOutageFeature>();
        public List<PlannedOutageRecord> OutageRecords { get; set; } = new List<PlannedOutageRecord>();
        public bool WasPlannedOutageBypassed { get; set; } = false;
    }
}
