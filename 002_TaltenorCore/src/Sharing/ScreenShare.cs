/*
 * Builds a flat list of displayable screen shares from participants' published tracks. Shares
 * skips participants who are not visible and sorts and caps each participant's tracks. It then
 * passes each position, with that participant's list of track names, to Describe and ScreenNameOf,
 * which both classify the position through ShareName.Describe. Labels for surfaces come from
 * SurfaceWords, which falls back to English words with a number.
 */
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Sharing;

public sealed record ScreenShare(
    string Id,
    string ParticipantIdentity,
    string ParticipantName,
    string Label,
    IShareVideoTrack Track,
    CGSize? Dimensions)
{
    /// <summary>
    /// Shares drops any tracks after the first three in Sid order.
    /// </summary>
    public const int MaximumPerParticipant = 3;

    /// <summary>
    /// Tracks match by Sid, not by reference, so two shares wrapping different track objects with
    /// one Sid are equal; ScreenName is left out of the comparison.
    /// </summary>
    public bool Equals(ScreenShare? other)
    {
        return other is not null
            && Id == other.Id
            && ParticipantIdentity == other.ParticipantIdentity
            && ParticipantName == other.ParticipantName
            && Label == other.Label
            && Dimensions == other.Dimensions
            && Track?.Sid == other.Track?.Sid;
    }

    public override int GetHashCode()
    {
        // Every field hashed here is also compared by Equals, so equal shares always hash alike.
        return HashCode.Combine(Id, ParticipantIdentity, Label);
    }

    public static IReadOnlyList<ScreenShare> Shares(
        IEnumerable<ShareSource> participants,
        Localization? localization = null)
    {
        var shares = new List<ScreenShare>();
        foreach (var participant in participants)
        {
            // A null identity becomes empty before the visibility check, and each share stores
            // that value.
            var identity = participant.Identity ?? "";
            if (!APIClient.LiveKitIdentity.IsVisibleParticipant(identity))
            {
                continue;
            }

            // Ordinal Sid order gives positions that do not depend on source order; for example,
            // Sids TR_c, TR_a, TR_d and TR_b keep TR_a, TR_b and TR_c.
            var tracks = participant.ScreenShareTracks
                .OrderBy(publication => publication.Sid, StringComparer.Ordinal)
                .Take(MaximumPerParticipant)
                .ToList();
            // These names come from the capped, sorted list, so each index matches the positions
            // given to Describe and ScreenNameOf.
            var ownTrackNames = tracks.Select(publication => publication.Name).ToList();
            // A null or empty display name falls back to the identity.
            var name = string.IsNullOrEmpty(participant.Name) ? identity : participant.Name;
            for (var index = 0; index < tracks.Count; index++)
            {
                var publication = tracks[index];
                shares.Add(new ScreenShare(
                    publication.Sid,
                    identity,
                    name,
                    Describe(ownTrackNames, index, localization),
                    publication.Track,
                    publication.Dimensions)
                {
                    ScreenName = ScreenNameOf(ownTrackNames, index, localization)
                });
            }
        }

        return shares;
    }

    public string? ScreenName { get; init; }

    /// <summary>The screen's own name, <c>null</c> when it has none.</summary>
    public static string? ScreenNameOf(
        IReadOnlyList<string> ownTrackNames,
        int position,
        Localization? localization = null)
    {
        // Only Label and Surface descriptors have a name of their own, and it reuses the displayed
        // label; Single and Indexed give null.
        return ShareName.Describe(ownTrackNames, position) switch
        {
            ShareName.Descriptor.Label or ShareName.Descriptor.Surface => Describe(ownTrackNames, position, localization),
            _ => null
        };
    }

    /// The displayed label of a share: the sharer's own name for it, or, for a
    /// surface that comes without one, its kind's words numbered by its place.
    public static string Describe(
        IReadOnlyList<string> ownTrackNames,
        int position,
        Localization? localization = null)
    {
        // Single gives an empty label, Browser reads as Tab, and any kind other than Window or
        // Browser reads as Screen; any other descriptor throws.
        return ShareName.Describe(ownTrackNames, position) switch
        {
            ShareName.Descriptor.Single => "",
            ShareName.Descriptor.Label label => label.Text,
            ShareName.Descriptor.Surface surface => surface.Kind switch
            {
                ShareSurface.Window => SurfaceWords.Window.Text(localization, surface.Index),
                ShareSurface.Browser => SurfaceWords.Tab.Text(localization, surface.Index),
                _ => SurfaceWords.Screen.Text(localization, surface.Index)
            },
            ShareName.Descriptor.Indexed indexed => SurfaceWords.Screen.Text(localization, indexed.Index),
            _ => throw new InvalidOperationException()
        };
    }

    /// One surface's words: the localized word and its number; else the
    /// English word, for a client that was never localized.
    private readonly record struct SurfaceWords(string Key, string English)
    {
        public static readonly SurfaceWords Window = new("room.controls.shareSurfaceWindow", "Window");
        public static readonly SurfaceWords Tab = new("room.controls.shareSurfaceTab", "Tab");
        public static readonly SurfaceWords Screen = new("room.controls.shareSurfaceScreen", "Screen");

        public string Text(Localization? localization, int index)
        {
            // Invariant culture keeps the digits the same whatever the thread's culture is.
            var number = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var fallback = $"{English} {number}";
            // The indexer returning the key itself counts as having no translation; for example,
            // Window with index 2 then gives "Window 2".
            if (localization is null || localization[Key] == Key)
            {
                return fallback;
            }

            var translated = localization.Format(Key, number);
            // An empty formatted result also falls back to the English text.
            return translated.Length == 0 ? fallback : translated;
        }
    }
}
