/*
 * Sends a DravonixSdkRequest asynchronously, in one overload returning a typed TResponse and in
 * the other no result.
 */
namespace Dravonix.Sdk.Core.Transport;

public interface IDravonixTransport
{
    Task<TResponse> SendAsync<TResponse>(
        DravonixSdkRequest request,
        CancellationToken cancellationToken = default);

    Task SendAsync(
        DravonixSdkRequest request,
        CancellationToken cancellationToken = default);
}
