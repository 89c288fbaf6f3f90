/*
 * Two flags, false by default: retry the request, or return default.
 */
namespace Engage.Core.Data.Shared
{
    public class NotAuthorizedHandledInfo
    {
        public bool ShouldRetryRequeset { get; set; } = false;
        public bool ShouldReturnDefault { get; set; } = false;
    }

}
