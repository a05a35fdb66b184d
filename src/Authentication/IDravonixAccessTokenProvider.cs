/*
 * Returns an access token string asynchronously, honouring optional caller cancellation.
 */
namespace Dravonix.Sdk.Core.Authentication;

public interface IDravonixAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
