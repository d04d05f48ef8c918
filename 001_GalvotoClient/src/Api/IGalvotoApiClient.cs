using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Client.Api;

/// <summary>
/// Sends JSON requests to the backend and returns the <c>data</c> of the response envelope.
/// Paths are relative to the HttpClient's base address. Failures throw GalvotoApiException.
/// </summary>
public interface IGalvotoApiClient
{
    Task<T> GetAsync<T>(string path, string? accessToken, CancellationToken cancellationToken = default);

    Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, string? accessToken = null, CancellationToken cancellationToken = default);

    Task<TResponse> PatchAsync<TRequest, TResponse>(string path, TRequest body, string? accessToken, CancellationToken cancellationToken = default);
}
