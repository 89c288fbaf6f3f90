namespace Engage.Core.Data.Shared.ServiceFabricRecords
{
    public enum PlannedOutageType
    {
        ReadOnly,
        Locked
    }

    /// <summary>
    /// The parts of the system an outage can apply to; the name also serves as the application
    /// prefix.
    /// </summary>
    public enum PlannedOutageFeature
    {
        Api,
        Dashboard,
        ClarityWeb,
        ClarityMobile,
        EngagementModule
    }

    /// <summary>
    /// An outage of one feature, active strictly between Starts and Ends (UTC).
    /// </summary>
    public class PlannedOutageRecord : IGloballyUnique
    {
        public Guid Id { get; set; }
        public PlannedOutageFeature Feature { get; set; }
        public PlannedOutageType Type { get; set; }
        public DateTime Starts { get; set; }
        public DateTime Ends { get; set; }
    }
}
