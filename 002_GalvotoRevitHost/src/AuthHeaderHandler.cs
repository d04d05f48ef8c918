/*
 * Adds a bearer Authorization header to each outgoing HTTP request, using an access token read
 * from the session store, then passes the request down the handler chain.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Revit.Host.Abstractions;

namespace Galvoto.Revit.Host
{
    internal sealed class AuthHeaderHandler : DelegatingHandler
    {
        private const string AccessTokenKey = "accessToken";
        private readonly ISessionStore _sessionStore;

        public AuthHeaderHandler(ISessionStore sessionStore)
        {
            _sessionStore = sessionStore;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is read on every send, so a token stored or cleared later applies to the
            // next request. A null or empty token leaves the request without a header from this
            // handler.
            var token = _sessionStore.Get(AccessTokenKey);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
