/*
 * HTTP pipeline handler that adds the static SecurityContext.Token as a bearer header and gives
 * each POST or PUT an X-Idempotency-Key before passing the request on.
 */
using ZalvoFen.Wpf;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZalvoFen.Wpf.Handlers;

public class IdempotencyHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(SecurityContext.Token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SecurityContext.Token);
        }

        // Add Idempotency-Key to POST/PUT requests if not already present
        if (request.Method == HttpMethod.Post || request.Method == HttpMethod.Put)
        {
            // The Contains check means a request object sent again keeps its first key instead of
            // getting a new GUID.
            if (!request.Headers.Contains("X-Idempotency-Key"))
            {
                request.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString());
            }
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
