/*
 * Supplies controller names to code inside this assembly, one static string field per controller,
 * each spelled exactly like its field name.
 */
namespace Engage.Core.Data.Shared
{
    internal static class SFControllerNames
    {
        /// <summary>
        /// These are static fields rather than constants or readonly fields, so their values are
        /// read at run time and can be reassigned; any code comparing against them sees the current
        /// value.
        /// </summary>
        internal static string IncomingText = "IncomingText";
        internal static string PhoneNumberValidation = "PhoneNumberValidation";
        internal static string PlannedOutage = "PlannedOutage";
        internal static string QuackPack = "QuackPack";
        internal static string RecipientOptOutForm = "RecipientOptOutForm";
        internal static string RecipientSignupForm = "RecipientSignupForm";
        internal static string SubscriberBehavior = "SubscriberBehavior";
        internal static string UserInviteDisplay = "UserInviteDisplay";
        internal static string UserValidation = "UserValidation";
        internal static string VideoUploadValidation = "VideoUploadValidation";
        internal static string Webhook = "Webhook";
        internal static string CompiledUserRole = "CompiledUserRole";
        internal static string OneOffLongRunningProcesses = "OneOffLongRunningProcesses";
        internal static string PlannedOutageRecord = "PlannedOutageRecord";
        internal static string PredefinedField = "PredefinedField";
        internal static string QueueStatus = "QueueStatus";
        internal static string Seed = "Seed";
        internal static string SFConfigurationRecord = "SFConfigurationRecord";
    }
}
