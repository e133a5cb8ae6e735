/*
 * Decides whether to refresh before each request, and a null token always does. Once
 * NoteMintedToken sees a new token already inside the 10-second leeway, proactive refresh stays
 * off for this value, since nothing clears the flag.
 */
namespace Taltenor.Core.APIClient;

public struct TokenRefreshPolicy()
{
    public static readonly TimeSpan Leeway = TimeSpan.FromSeconds(10);

    public bool ProactiveRefreshDisabled { readonly get; private set; } = false;

    public void NoteMintedToken(AccessToken token, DateTimeOffset now)
    {
        if (token.ExpiresWithin(Leeway, now))
        {
            ProactiveRefreshDisabled = true;
        }
    }

    public readonly bool ShouldRefreshBeforeRequest(AccessToken? token, DateTimeOffset now)
    {
        if (token is null)
        {
            return true;
        }
        if (ProactiveRefreshDisabled)
        {
            return false;
        }
        return token.ExpiresWithin(Leeway, now);
    }
}
