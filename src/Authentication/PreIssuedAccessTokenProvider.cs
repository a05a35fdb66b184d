/*
 * Supplies tokens from a caller-given delegate, or from a fixed string wrapped in a completed
 * task. The delegate runs on every call with no caching or checking, and it receives the caller's
 * cancellation token.
 */
namespace Dravonix.Sdk.Core.Authentication;

public sealed class PreIssuedAccessTokenProvider : IDravonixAccessTokenProvider
{
    private readonly Func<CancellationToken, Task<string>> _tokenFactory;

    public PreIssuedAccessTokenProvider(string accessToken)
        : this(_ => Task.FromResult(accessToken))
    {
    }

    public PreIssuedAccessTokenProvider(Func<CancellationToken, Task<string>> tokenFactory)
    {
        ArgumentNullException.ThrowIfNull(tokenFactory);
        _tokenFactory = tokenFactory;
    }

    public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        return _tokenFactory(cancellationToken);
    }
}
