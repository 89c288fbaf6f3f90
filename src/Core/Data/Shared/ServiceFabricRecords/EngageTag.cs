/*
 * Holds further records. EngageTag attaches a text to another item by ItemId and groups tags by
 * the kind Guid TypeId. UserBehaviorRecord names one logged event, and LocalizationKeyValues
 * stores one key and value per application tag and language. LocalizationLanguageCode numbers
 * English from 0, and ListRecordItem wraps a single text with no Id.
 */
namespace Engage.Core.Data.Shared.ServiceFabricRecords
{
    /// <summary>
    /// A text tag on the item ItemId, of the kind TypeId.
    /// </summary>
    public class EngageTag : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public Guid TypeId { get; set; }
        public string Tag { get; set; }
    }

    public class UserBehaviorRecord : IGloballyUnique
    {
        public Guid Id { get; set; }
        public string EventName { get; set; }
    }

    public enum LocalizationLanguageCode
    {
        English = 0,
        Spanish,
        French
    }

    public class LocalizationKeyValues : IGloballyUnique
    {
        public Guid Id { get; set; }
        public string ApplicationTag { get; set; }
        public LocalizationLanguageCode LanguageCode { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ListRecordItem
    {
        public string Text { get; set; }
    }
}
