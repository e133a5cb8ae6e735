using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// Body the iPhone controller sends in the WebSocket `start` command to kick off a
/// meeting poll (`question` + at least two `answers`), mirroring iOS
/// `TaltenorAPIClient.PollStartRequest`. The server stamps the resulting poll's id onto
/// every `poll` broadcast afterwards and echoes it in `pollStarted`; the macOS driver
/// merely observes those broadcasts today.
internal sealed record StartPollRequest(
    string Question,
    ValueList<string> Answers)
{
    /// <summary>
    /// Always serialized, even when null, overriding any serializer-wide ignore condition, so every
    /// start body carries the question key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string Question { get; init; } = Question;
}

/// `POST /api/kiosk/poll/vote` body. `Answer` is the 0-based index into the running
/// poll's `answers` (mirrors `PollVoteRequest.answer` in TaltenorAPIClient.swift).
internal sealed record VoteRequest(int Answer);

/// `POST /api/kiosk/poll/vote` response. `Answer` is the 0-based index of the accepted
/// answer.
internal sealed record PollVoteResponse(int Answer);

/// `GET /kiosk/poll/mine` response: `{answer: Int?}`, nil when there is no running
/// poll or the user has not voted in it. Mirrors `PollMineResponse.answer` in
/// TaltenorAPIClient.swift.
internal sealed record PollMineResponse(int? Answer = null);
