using System.Text.RegularExpressions;
using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// The schedule-meeting form's presenter state (draft fields, invitee chips, saving flags) and the pure decisions
/// around it (`Start`, `Validate`, `UpdateRequest`/`CreateRequest`, `ErrorText`/`SaveFailed`, the string-field rules).
public sealed class ScheduleMeetingForm
{
    private readonly TimeZoneInfo _zone;

    /// `now`: the presenter's clock: without a meeting the default start is the next whole local hour.
    public ScheduleMeetingForm(ScheduledMeeting? meeting, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // Every wall-clock conversion in this form goes through this one zone, so the draft's day
        // and time are always read in the zone they were seeded in.
        _zone = zone ?? TimeZoneInfo.Local;
        Meeting = meeting;
        DateTime start;
        if (meeting is { } scheduled)
        {
            // Only the zone's wall-clock fields are kept; the offset is recomputed from `_zone`
            // whenever `Start` is read.
            start = TimeZoneInfo.ConvertTime(scheduled.StartsAt, _zone).DateTime;
        }
        else
        {
            var local = TimeZoneInfo.ConvertTime(now, _zone).DateTime;
            // Truncated and unspecified in kind, so the zone's own offset is applied rather than
            // the machine's. For example, 14:37 local becomes 14:00.
            var wholeHour = new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0, DateTimeKind.Unspecified);
            var offset = new DateTimeOffset(wholeHour, _zone.GetUtcOffset(wholeHour));
            // The hour is added to the absolute instant and converted back, so a DST change lands
            // on the real next hour: 14:00 gives 15:00 on an ordinary day.
            start = TimeZoneInfo.ConvertTime(offset.AddHours(1), _zone).DateTime;
        }
        Day = start.Date;
        Time = MeetingTime.Hhmm(start.Hour, start.Minute);
        MembersOnly = meeting?.MembersOnly ?? true;
        Name = meeting?.Name ?? "";
        Invitees = (meeting?.Invitees ?? ValueList<ScheduledMeetingInvitee>.Empty)
            .Where(invitee => !invitee.IsOrganizer)
            .Select(invitee => new InviteeChip(invitee.Email, invitee.UserId, invitee.Name, invitee.AvatarUrl))
            .ToList();
        // The baseline every dirty check reads, taken once the draft has all been seeded.
        Initial = new(Name, Day, Time, MembersOnly, Invitees.Select(chip => chip.Email).ToHashSet());
    }

    public ScheduledMeeting? Meeting { get; }

    /// The seeded draft as a comparable value.
    public Snapshot Initial { get; }

    // Draft fields: `name`, `day`, `time` (HH:mm), `membersOnly`.
    public string Name { get; set; }
    public DateTime Day { get; set; }
    public string Time { get; set; }
    public bool MembersOnly { get; set; }

    /// The invitee chips, without the organizer.
    public List<InviteeChip> Invitees { get; }

    public string? NameError { get; set; }
    public string? StartError { get; set; }
    public string? FormError { get; set; }
    public bool IsSaving { get; set; }
    public bool IsDeleting { get; set; }
    public bool IsConfirmingDelete { get; set; }

    /// The draft as the same comparable value.
    public Snapshot Current => new(
        Name.TrimmingWhitespaces(),
        Day,
        Time,
        MembersOnly,
        Invitees.Select(chip => chip.Email).ToHashSet());

    /// The Edit button lights up only with something real to save.
    public bool IsDirty => !Current.Matches(Initial);

    /// Both close buttons and both save controls follow this, so neither request can be doubled or raced by a close.
    public bool IsBusy => IsSaving || IsDeleting;

    /// The invitees who aren't members of the workspace: members-only (`MembersOnly`) offers an invitee no profile or meeting
    /// access, so the form warns how many of them would be cut.
    public int Outsiders => MembersOnly ? Invitees.Count(chip => chip.UserId is null) : 0;

    /// The moment the meeting starts in the form's zone, or nil while the typed `Time` isn't a recognizable HH:mm.
    public DateTimeOffset? Start
    {
        get
        {
            // An unparseable `Time` yields null, which `Validate` reports with the past-start
            // message.
            if (MeetingTime.ParseTyped(Time) is not ({ } hour, { } minute)) return null;
            var local = Day.Date.AddHours(hour).AddMinutes(minute);
            // A wall time inside a spring-forward gap moves one hour later.
            if (_zone.IsInvalidTime(local)) local = local.AddHours(1);
            // For a repeated fall-back hour, GetUtcOffset assumes standard time, so the later of
            // the two instants is picked.
            return new(local, _zone.GetUtcOffset(local));
        }
    }

    /// `Today(now:)`: the calendar's earliest selectable day.
    public DateTime Today(DateTimeOffset now) => TimeZoneInfo.ConvertTime(now, _zone).Date;

    /// Whether the draft time differs from the seeded meeting: that's what exempts an edit that keeps a past start from the "now or later" start rule.
    public bool StartChanged => Meeting is null || Day != Initial.Day || Time != Initial.Time;

    /// Returns false when an inline error is shown. Reads/writes `NameError` and `StartError`.
    public bool Validate(DateTimeOffset now, Localization l)
    {
        // Returns before any error field is touched, so an in-flight save or delete keeps its
        // messages as shown.
        if (IsBusy) return false;
        // The name is checked even when the start fails below, so both errors can appear from one
        // submit.
        NameError = Name.TrimmingWhitespaces().Length == 0 ? l["scheduledMeetings.form.errorName"] : null;
        if (Start is not { } start)
        {
            StartError = l["scheduledMeetings.form.errorPast"];
            return false;
        }
        // An edit that keeps its seeded day and time passes even if that start has since gone by.
        if (StartChanged && start < now) StartError = l["scheduledMeetings.form.errorPast"];
        return NameError is null && StartError is null;
    }

    /// `UpdateRequest()`: only the fields that differ from the seeded meeting.
    public UpdateScheduledMeetingRequest UpdateRequest()
    {
        var name = Name.TrimmingWhitespaces();
        // Read once so `StartsAt` and `TimeZone` are both sent or both omitted.
        var startChanged = StartChanged;
        var emails = Invitees.Select(chip => chip.Email).ToList();
        return new()
        {
            Name = name != Initial.Name ? name : null,
            StartsAt = startChanged && Start is { } start ? WorkspacesAPI.MeetingDate(start) : null,
            TimeZone = startChanged ? MeetingTime.IanaId(_zone) : null,
            // nil when the draft matches the seeded value
            MembersOnly = MembersOnly == Initial.MembersOnly ? null : MembersOnly,
            Invitees = new HashSet<string>(emails).SetEquals(Initial.Emails) ? null : ValueList.ToValueList(emails), // invitee order doesn't count as a change
        };
    }

    /// `CreateRequest()`: needs a valid `Start` (`Validate`), and sends every invitee's address.
    public CreateScheduledMeetingRequest CreateRequest(Localization l)
    {
        // Null when the culture's two-letter language doesn't map to an AppLanguage, leaving the
        // locale out of the request.
        var locale = AppLanguageExtensions.FromRawValue(l.FormattingCulture.TwoLetterISOLanguageName)?.RawValue();
        return new()
        {
            Name = Name.TrimmingWhitespaces(),
            StartsAt = Start is { } start ? WorkspacesAPI.MeetingDate(start) : throw new InvalidOperationException("validate first"),
            TimeZone = MeetingTime.IanaId(_zone),
            MembersOnly = MembersOnly,
            Invitees = ValueList.ToValueList(Invitees.Select(chip => chip.Email)),
            Locale = locale,
        };
    }

    // MARK: errors

    /// `errorText(_:)`: known codes and statuses get their own message; everything else is the shared generic.
    public static string ErrorText(Exception error, Localization l) =>
        error is APIError { Code: "emailNotVerified" } ? l["scheduledMeetings.form.errorNotVerified"]
        : error is APIError { Code: "meetingOver" } ? l["scheduledMeetings.form.errorOver"]
        : error is APIError { Status: 404 } ? l["scheduledMeetings.form.errorGone"]
        : error is APIError { Status: 403 } ? l["scheduledMeetings.form.errorForbidden"]
        : error is APIError { Status: 429 } ? l["scheduledMeetings.form.errorRate"]
        : l["scheduledMeetings.form.errorGeneric"];

    /// `saveFailed(_:)`: the submit's catch. A `startInPast` names the start; never the name field.
    public void SaveFailed(Exception error, Localization l)
    {
        // A past start only marks the start field and leaves `FormError` as it was; any non-API
        // error gets the generic text.
        if (error is APIError { Code: "startInPast" }) StartError = l["scheduledMeetings.form.errorPast"];
        else FormError = error is APIError ? ErrorText(error, l) : l["scheduledMeetings.form.errorGeneric"];
    }

    // MARK: string fields

    /// `commit(_:)`: an HH:mm box folds its text right away, so the parent reading `Time` sees the same clock
    /// the form shows; text that isn't a time keeps the current value.
    public static string CommitTime(string draft, string current) =>
        MeetingTime.ParseTyped(draft) is ({ } hour, { } minute) ? MeetingTime.Hhmm(hour, minute) : current;

    /// The 15-minute menu, 00:00-23:45: one immutable table per process.
    public static IReadOnlyList<string> QuarterHours { get; } =
        Enumerable.Range(0, 96).Select(index => MeetingTime.Hhmm(index / 4, index % 4 * 15)).ToList();

    // The draft's comparable fields.
    public sealed record Snapshot(
        string Name,
        DateTime Day,
        string Time,
        bool MembersOnly,
        IReadOnlySet<string> Emails)
    {
        /// Compares the address sets by content, which the record's own equality doesn't.
        public bool Matches(Snapshot other) =>
            Name == other.Name && Day == other.Day && Time == other.Time && MembersOnly == other.MembersOnly
            && Emails.SetEquals(other.Emails);
    }
}

/// The add-invitees list: the removable committed chips, the suggestion table's filtering
/// and keyboard model, and the commit rules (a picked suggestion or Enter/comma accepts the highlighted name when one is showing, else
/// the typed text when it's an address).
public sealed partial class InviteeList
{
    private IReadOnlyList<string> _excludeUserIds;

    /// `chips`: the form's own `invitees` list, passed by reference so every mutation here is the form's mutation too.
    public InviteeList(List<InviteeChip> chips, IReadOnlyList<string> excludeUserIds)
    {
        // Members with these user ids never appear as suggestions, though they can still be added
        // by typing their address.
        _excludeUserIds = excludeUserIds;
        Chips = chips;
        Members = [];
        Query = "";
    }

    public List<InviteeChip> Chips { get; }
    public IReadOnlyList<WorkspaceMemberSummary> Members { get; set; }
    public string Query { get; private set; }
    public int Active { get; private set; }
    public string? Hint { get; private set; }

    /// The registered people whose names or addresses start with what's typed, up to six, off the members not excluded and not already chips.
    public IReadOnlyList<WorkspaceMemberSummary> Suggestions
    {
        get
        {
            // Matching is case-insensitive prefix matching on the trimmed query; an empty query
            // shows no table at all.
            var q = Query.TrimmingWhitespaces().ToLowerInvariant();
            if (q.Length == 0) return [];
            var chosen = Chips.Select(chip => chip.Email).ToHashSet();
            return Members
                .Where(member => !_excludeUserIds.Contains(member.UserId)
                    && !chosen.Contains(member.User.Email.ToLowerInvariant())
                    && ((member.User.Name ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(word => word.StartsWith(q, StringComparison.Ordinal))
                        || (member.User.Name ?? "").ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)
                        || member.User.Email.ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)))
                .Take(6).ToList();
        }
    }

    /// A committed address lands when the typed text ends in the separator.
    public void Typed(string next, Localization l)
    {
        Query = next;
        // Each keystroke puts the highlight back on the first suggestion.
        Active = 0;
        Hint = null;
        if (next.EndsWith(',') || next.EndsWith(';'))
        {
            // The separator is dropped before committing; if the rest isn't an address it stays in
            // the field with the hint.
            Query = next[..^1];
            CommitTyped(l);
        }
    }

    /// `false` when there's nothing to move over, so the caller lets the key through.
    public bool MoveDown()
    {
        var count = Suggestions.Count;
        if (count == 0) return false;
        // Clamped at the last row, with no wrap-around.
        Active = Math.Min(count - 1, Active + 1);
        return true;
    }

    public bool MoveUp()
    {
        if (Suggestions.Count == 0) return false;
        Active = Math.Max(0, Active - 1);
        return true;
    }

    /// Backspace on an empty field takes the last chip off.
    public bool DeleteBackward()
    {
        // Consumed only when the field is empty and there is a chip to remove.
        if (Query.Length > 0 || Chips.Count == 0) return false;
        Chips.RemoveAt(Chips.Count - 1);
        return true;
    }

    /// Esc closes the suggestion table, keeping the field focused.
    public bool Escape()
    {
        // Clearing the query empties `Suggestions`, which closes the table.
        if (Suggestions.Count == 0) return false;
        Query = "";
        return true;
    }

    /// <summary>
    /// Matches by address, so every chip with that address goes.
    /// </summary>
    public void Remove(InviteeChip chip) => Chips.RemoveAll(candidate => candidate.Email == chip.Email);

    public void Add(WorkspaceMemberSummary member)
    {
        var chip = new InviteeChip(member.User.Email.ToLowerInvariant(), member.UserId, member.User.Name, member.User.AvatarUrl);
        if (!Chips.Contains(chip)) Chips.Add(chip);
        Query = "";
        Hint = null;
    }

    public void Commit(Localization l)
    {
        var suggestions = Suggestions;
        // The bounds check covers a list that shrank after `Active` was set, for example when
        // `Members` was replaced.
        if (suggestions.Count > 0 && Active >= 0 && Active < suggestions.Count) Add(suggestions[Active]);
        else CommitTyped(l);
    }

    private void CommitTyped(Localization l)
    {
        var text = Query.TrimmingWhitespaces().ToLowerInvariant();
        if (text.Length == 0) return;
        if (!AddressPattern().IsMatch(text))
        {
            Hint = l["scheduledMeetings.form.inviteHint"];
            return;
        }
        // A typed address that belongs to a member becomes that member's full chip with a user id,
        // so `Outsiders` doesn't count it.
        if (Members.FirstOrDefault(member => member.User.Email.ToLowerInvariant() == text) is { } resolved)
        {
            Add(resolved);
            return;
        }
        // The query is cleared even when the address was already a chip, so a duplicate entry just
        // disappears.
        if (!Chips.Any(chip => chip.Email == text)) Chips.Add(new(text));
        Query = "";
    }

    // A plain address check: something@something.something, without whitespace, '@', separators or angle brackets in between.
    [GeneratedRegex(@"^[^\s@,;<>]+@[^\s@,;<>]+\.[^\s@,;<>]+$")]
    private static partial Regex AddressPattern();
}
