/*
 * Carries an HTTP response with a fatal-error flag and any not-authorized handling result, each of
 * them optional.
 */
using System.Net.Http;

namespace Engage.Core.Data.Shared
{
    public class ApiReponseInfo
    {
        public bool IsFatalError { get; set; }
        public HttpResponseMessage? Reponse { get; set; }
        public NotAuthorizedHandledInfo? NotAuthorizedInfo { get; set; }
    }
}
