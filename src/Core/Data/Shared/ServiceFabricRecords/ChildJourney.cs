/*
 * Defines the engagement records and how they point at each other. A BusinessEntity owns
 * ChildJourneys and ReportDataSetModels through BusinessEntityId, and FormView, PushPortalView and
 * JourneySendView each point at one journey through ChildJourneyId. PushPortalCampaignList and
 * IndividualRecipientReport have no Id and only wrap a list, of journeys or of trace ids.
 */
namespace Engage.Core.Data.Shared.ServiceFabricRecords
{
    public class BusinessEntity : IGloballyUnique
    {
        public Guid Id { get; set; }
        public string HeaderLogoUrl { get; set; }
    }

    public class ChildJourney : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid BusinessEntityId { get; set; }
    }

    public class ReportDataSetModel : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid BusinessEntityId { get; set; }
    }

    public class FormView : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid ChildJourneyId { get; set; }
    }

    public class PushPortalView : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid ChildJourneyId { get; set; }
    }

    /// <summary>
    /// One send of a journey to a recipient; the Id is the trace id.
    /// </summary>
    public class JourneySendView : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid ChildJourneyId { get; set; }
        public string FirstName { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class PushPortalCampaignList
    {
        public List<ChildJourney> Campaigns { get; set; } = new List<ChildJourney>();
    }

    public class IndividualRecipientReport
    {
        /// <summary>
        /// Holds JourneySendView Ids, which serve as trace ids; the list starts empty rather than
        /// null.
        /// </summary>
        public List<Guid> TraceIds { get; set; } = new List<Guid>();
    }
}
