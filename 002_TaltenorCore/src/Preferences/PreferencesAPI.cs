using Taltenor.Core.APIClient;

namespace Taltenor.Core.Preferences;

/// <summary>The account's preferences over the API: GET and PATCH /me/preferences.</summary>
public sealed class PreferencesAPI : IPreferencesTransport
{
    public const string Path = "/me/preferences";

    private readonly APIClient.APIClient _api;
    /// <summary>
    /// Awaited on every request, so each GET or PATCH carries a freshly fetched token.
    /// </summary>
    private readonly Func<Task<string>> _accessToken;

    public PreferencesAPI(APIClient.APIClient api, Func<Task<string>> accessToken)
    {
        _api = api;
        _accessToken = accessToken;
    }

    public async Task<Preferences> GetAsync(CancellationToken cancellationToken = default) =>
        Preferences.Decode(await _api.SendReturningData("GET", Path, null, await _accessToken(), null, cancellationToken));

    public async Task<Preferences> PatchAsync(byte[] body, CancellationToken cancellationToken = default) =>
        Preferences.Decode(await _api.SendReturningData("PATCH", Path, body, await _accessToken(), null, cancellationToken));

    /// <summary>
    /// Only an APIError with a positive status is the server's own refusal, and its text is shown.
    /// Anything else yields null, so the caller falls back to its own wording.
    /// </summary>
    public string? ServerMessage(Exception error) => error is APIError { Status: > 0 } refusal ? refusal.Message : null;
}
