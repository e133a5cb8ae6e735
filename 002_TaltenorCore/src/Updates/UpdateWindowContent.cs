/*
 * Builds immutable descriptions of the update windows: each static factory combines localized
 * wording from the WindowsWords entries with a fixed button set, caption-button style, width and
 * close action for one window kind. Templates carry numbered placeholders such as "%1$@" that Fill
 * replaces by position, usually with AppName, versions or byte counts. The Available window turns
 * the offer's markdown into blocks through ReleaseNotes.Parse, and the Downloading window formats
 * byte counts through ByteCount.Format. Every factory takes a Localization and passes it to each
 * Text call, so one call yields the wording of a single language.
 */
using Taltenor.Core.App;
using Taltenor.Core.Preferences;
using System.Globalization;

namespace Taltenor.Core.Updates;

// What each of the application's update windows presents: the wording, the content, the
// buttons and presentation flags, the width and the action taken when the window is closed.
public sealed record UpdateWindowContent(
    UpdateWindowKind  Kind,
    string            WindowName,
    string?           TitleBarText,
    string            Heading,
    string?           Text,
    IReadOnlyList<ReleaseNotesBlock>?          Notes,
    string?           CheckboxLabel,
    double?           Progress,
    bool              IsIndeterminate,
    string?           ProgressText,
    IReadOnlyList<UpdateWindowButton> LeadingButtons,
    IReadOnlyList<UpdateWindowButton> TrailingButtons,
    UpdateCaptionButtons CaptionButtons,
    double            Width,
    UpdateAction?     CloseAction)
{
    // The app's own name, a word inside wording strings.
    public const string AppName = "Taltenor";

    // The app's three window widths.
    public const double AvailableWidth = 680;
    /// <summary>
    /// Checking, Downloading and Ready use StatusWidth; UpToDate and Error use ResultWidth; only
    /// Available uses AvailableWidth.
    /// </summary>
    public const double StatusWidth    = 400;
    public const double ResultWidth    = 440;

    // The release notes area's height.
    public const double NotesHeight = 235;

    /// <summary>
    /// Among the factories here, only Available sets MinimiseMaximiseClose, so it is the only
    /// window that reports itself as resizable.
    /// </summary>
    public bool IsResizable => CaptionButtons == UpdateCaptionButtons.MinimiseMaximiseClose;

    /// <summary>
    /// Leading buttons come before trailing ones, and the concatenation is re-evaluated on each
    /// enumeration rather than stored.
    /// </summary>
    public IEnumerable<UpdateWindowButton> Buttons => LeadingButtons.Concat(TrailingButtons);

    /// <summary>
    /// Takes the first button flagged IsDefault, leading before trailing. It is Install for
    /// Available, InstallAndRelaunch for Ready, Ok for UpToDate and CancelUpdate for Error, and
    /// null for Checking and Downloading, whose only Cancel button is not flagged.
    /// </summary>
    public UpdateWindowButton? DefaultButton => Buttons.FirstOrDefault(b => b.IsDefault);

    /// <summary>
    /// Placeholders are numbered from one, so values[0] replaces "%1$@" and values[1] replaces
    /// "%2$@". For example, Fill("Updating %1$@", "Taltenor") gives "Updating Taltenor". A
    /// placeholder with no matching value stays in the text, and extra values are ignored.
    /// </summary>
    private static string Fill(string template, params string[] values)
    {
        string result = template;
        for (int i = 0; i < values.Length; i++)
        {
            // Replace substitutes every occurrence, so a placeholder used twice in a template gets
            // filled twice. Ordinal comparison keeps the match independent of the current culture.
            result = result.Replace($"%{i + 1}$@", values[i], StringComparison.Ordinal);
        }
        return result;
    }

    // windowsApp.update.availableTitle -> "A new version of %1$@ is available!"
    public static readonly WindowsWords AvailableTitleWords = new(
        "windowsApp.update.availableTitle",
        "A new version of %1$@ is available!");

    // windowsApp.update.availableText -> "%1$@ %2$@ is now available, you have %3$@. Would you like to download it now?"
    public static readonly WindowsWords AvailableTextWords = new(
        "windowsApp.update.availableText",
        "%1$@ %2$@ is now available, you have %3$@. Would you like to download it now?");

    // windowsApp.update.automatically -> "Automatically download and install updates in the future"
    public static readonly WindowsWords AutomaticallyWords = new(
        "windowsApp.update.automatically",
        "Automatically download and install updates in the future");

    // windowsApp.update.skip -> "Skip This Version"
    public static readonly WindowsWords SkipWords = new(
        "windowsApp.update.skip",
        "Skip This Version");

    // windowsApp.update.remindLater -> "Remind Me Later"
    public static readonly WindowsWords RemindLaterWords = new(
        "windowsApp.update.remindLater",
        "Remind Me Later");

    // windowsApp.update.install -> "Install Update", the default button
    public static readonly WindowsWords InstallWords = new(
        "windowsApp.update.install",
        "Install Update");

    // windowsApp.update.checking -> "Checking for updates…"
    public static readonly WindowsWords CheckingWords = new(
        "windowsApp.update.checking",
        "Checking for updates…");

    // windowsApp.update.cancel -> "Cancel"
    public static readonly WindowsWords CancelWords = new(
        "windowsApp.update.cancel",
        "Cancel");

    // windowsApp.update.updatingTitle -> "Updating %1$@"
    public static readonly WindowsWords UpdatingTitleWords = new(
        "windowsApp.update.updatingTitle",
        "Updating %1$@");

    // windowsApp.update.downloading -> "Downloading update…"
    public static readonly WindowsWords DownloadingWords = new(
        "windowsApp.update.downloading",
        "Downloading update…");

    // windowsApp.update.progress -> "%1$@ of %2$@", byte counts
    public static readonly WindowsWords ProgressWords = new(
        "windowsApp.update.progress",
        "%1$@ of %2$@");

    // windowsApp.update.ready -> "Ready to Install"
    public static readonly WindowsWords ReadyWords = new(
        "windowsApp.update.ready",
        "Ready to Install");

    // windowsApp.update.installAndRelaunch -> "Install and Relaunch", the default button
    public static readonly WindowsWords InstallAndRelaunchWords = new(
        "windowsApp.update.installAndRelaunch",
        "Install and Relaunch");

    // windowsApp.update.upToDateTitle -> "You’re up to date!"
    public static readonly WindowsWords UpToDateTitleWords = new(
        "windowsApp.update.upToDateTitle",
        "You’re up to date!");

    // windowsApp.update.upToDateText -> "%1$@ %2$@ is currently the newest version available."
    public static readonly WindowsWords UpToDateTextWords = new(
        "windowsApp.update.upToDateText",
        "%1$@ %2$@ is currently the newest version available.");

    // windowsApp.update.ok -> "OK", the default button
    public static readonly WindowsWords OkWords = new(
        "windowsApp.update.ok",
        "OK");

    // windowsApp.update.errorTitle -> "Update Error!"
    public static readonly WindowsWords ErrorTitleWords = new(
        "windowsApp.update.errorTitle",
        "Update Error!");

    // windowsApp.update.cancelUpdate -> "Cancel Update", the default button
    public static readonly WindowsWords CancelUpdateWords = new(
        "windowsApp.update.cancelUpdate",
        "Cancel Update");

    // windowsApp.update.errorCheck -> "An error occurred in retrieving update information. Please try again later."
    public static readonly WindowsWords ErrorCheckWords = new(
        "windowsApp.update.errorCheck",
        "An error occurred in retrieving update information. Please try again later.");

    // windowsApp.update.errorDownload -> "An error occurred while downloading the update. Please try again later."
    public static readonly WindowsWords ErrorDownloadWords = new(
        "windowsApp.update.errorDownload",
        "An error occurred while downloading the update. Please try again later.");

    // windowsApp.update.errorSignature -> "The update is improperly signed and could not be validated. Please try again later or contact the app developer."
    public static readonly WindowsWords ErrorSignatureWords = new(
        "windowsApp.update.errorSignature",
        "The update is improperly signed and could not be validated. Please try again later or contact the app developer.");

    // windowsApp.update.errorInstall -> "An error occurred while launching the installer. Please try again later."
    public static readonly WindowsWords ErrorInstallWords = new(
        "windowsApp.update.errorInstall",
        "An error occurred while launching the installer. Please try again later.");

    // windowsApp.update.windowTitle -> "Software Update"
    public static readonly WindowsWords WindowTitleWords = new(
        "windowsApp.update.windowTitle",
        "Software Update");

    /// <summary>
    /// With the English template, an offer of version "2.1" against a current version of "2.0"
    /// gives "Taltenor 2.1 is now available, you have 2.0. Would you like to download it now?".
    /// Closing the window counts as Remind Me Later rather than as skipping the version. Skip sits
    /// on the leading side, apart from the Install and Remind Me Later buttons.
    /// </summary>
    public static UpdateWindowContent Available(Localization l, UpdateOffer offer, string currentVersion) => new(
        Kind:            UpdateWindowKind.Available,
        WindowName:      WindowTitleWords.Text(l),
        TitleBarText:    null,
        Heading:         Fill(AvailableTitleWords.Text(l), AppName),
        Text:            Fill(AvailableTextWords.Text(l), AppName, offer.Version, currentVersion),
        Notes:           ReleaseNotes.Parse(offer.NotesMarkdown),
        CheckboxLabel:   AutomaticallyWords.Text(l),
        Progress:        null,
        IsIndeterminate: false,
        ProgressText:    null,
        LeadingButtons:  new[] { new UpdateWindowButton(UpdateAction.SkipThisVersion, SkipWords.Text(l), false) },
        TrailingButtons: new[]
        {
            new UpdateWindowButton(UpdateAction.Install, InstallWords.Text(l), true),
            new UpdateWindowButton(UpdateAction.RemindLater, RemindLaterWords.Text(l), false),
        },
        CaptionButtons:  UpdateCaptionButtons.MinimiseMaximiseClose,
        Width:           AvailableWidth,
        CloseAction:     UpdateAction.RemindLater);

    /// <summary>
    /// The progress bar is indeterminate because nothing is known about progress while checking.
    /// With no caption buttons, only the Cancel button or a close can end the window, and both map
    /// to Cancel.
    /// </summary>
    public static UpdateWindowContent Checking(Localization l)
    {
        // The same localized title fills both the window name and the title bar text.
        string title = WindowTitleWords.Text(l);
        return new UpdateWindowContent(
            Kind:            UpdateWindowKind.Checking,
            WindowName:      title,
            TitleBarText:    title,
            Heading:         CheckingWords.Text(l),
            Text:            null,
            Notes:           null,
            CheckboxLabel:   null,
            Progress:        null,
            IsIndeterminate: true,
            ProgressText:    null,
            LeadingButtons:  Array.Empty<UpdateWindowButton>(),
            TrailingButtons: new[] { new UpdateWindowButton(UpdateAction.Cancel, CancelWords.Text(l), false) },
            CaptionButtons:  UpdateCaptionButtons.None,
            Width:           StatusWidth,
            CloseAction:     UpdateAction.Cancel);
    }

    /// <summary>
    /// Progress is the clamped percent, and the text line reports estimated received bytes against
    /// the total size.
    /// </summary>
    public static UpdateWindowContent Downloading(Localization l, UpdateOffer offer, int percent)
    {
        string heading = Fill(UpdatingTitleWords.Text(l), AppName);
        // Out-of-range input is pinned, so 130 displays as 100 and -5 displays as 0. Both the bar
        // and the byte estimate use this clamped value.
        int clamped = Math.Clamp(percent, 0, 100);
        // Multiplying before the integer division keeps whole-byte precision. For example,
        // 250,000,000 bytes at 40 percent gives 100,000,000, which is shown as "100 MB of 250 MB"
        // in English.
        long received = offer.SizeBytes * clamped / 100;
        // When the offer's size is zero or negative, no byte line is shown and only the bar
        // remains.
        string? progress = offer.SizeBytes > 0
            ? Fill(ProgressWords.Text(l), ByteCount.Format(received, l), ByteCount.Format(offer.SizeBytes, l))
            : null;
        // No close action is set here, and the caption style is MinimiseCloseDisabled, so leaving
        // this window goes through the Cancel button.
        return new UpdateWindowContent(
            Kind:            UpdateWindowKind.Downloading,
            WindowName:      heading,
            TitleBarText:    heading,
            Heading:         DownloadingWords.Text(l),
            Text:            null,
            Notes:           null,
            CheckboxLabel:   null,
            Progress:        clamped,
            IsIndeterminate: false,
            ProgressText:    progress,
            LeadingButtons:  Array.Empty<UpdateWindowButton>(),
            TrailingButtons: new[] { new UpdateWindowButton(UpdateAction.Cancel, CancelWords.Text(l), false) },
            CaptionButtons:  UpdateCaptionButtons.MinimiseCloseDisabled,
            Width:           StatusWidth,
            CloseAction:     null);
    }

    /// <summary>
    /// Ready shares the "Updating Taltenor" heading with Downloading and pins the bar at 100.
    /// Closing the window maps to Later, which is a different action from the RemindLater used by
    /// Available.
    /// </summary>
    public static UpdateWindowContent Ready(Localization l)
    {
        string heading = Fill(UpdatingTitleWords.Text(l), AppName);
        return new UpdateWindowContent(
            Kind:            UpdateWindowKind.Ready,
            WindowName:      heading,
            TitleBarText:    heading,
            Heading:         ReadyWords.Text(l),
            Text:            null,
            Notes:           null,
            CheckboxLabel:   null,
            Progress:        100,
            IsIndeterminate: false,
            ProgressText:    null,
            LeadingButtons:  Array.Empty<UpdateWindowButton>(),
            TrailingButtons: new[] { new UpdateWindowButton(UpdateAction.InstallAndRelaunch, InstallAndRelaunchWords.Text(l), true) },
            CaptionButtons:  UpdateCaptionButtons.MinimiseClose,
            Width:           StatusWidth,
            CloseAction:     UpdateAction.Later);
    }

    /// <summary>
    /// The text names the app and the current version, for example "Taltenor 2.0 is currently the
    /// newest version available.". Both the OK button and closing the window map to Ok.
    /// </summary>
    public static UpdateWindowContent UpToDate(Localization l, string currentVersion) => new(
        Kind:            UpdateWindowKind.UpToDate,
        WindowName:      WindowTitleWords.Text(l),
        TitleBarText:    null,
        Heading:         UpToDateTitleWords.Text(l),
        Text:            Fill(UpToDateTextWords.Text(l), AppName, currentVersion),
        Notes:           null,
        CheckboxLabel:   null,
        Progress:        null,
        IsIndeterminate: false,
        ProgressText:    null,
        LeadingButtons:  Array.Empty<UpdateWindowButton>(),
        TrailingButtons: new[] { new UpdateWindowButton(UpdateAction.Ok, OkWords.Text(l), true) },
        CaptionButtons:  UpdateCaptionButtons.CloseOnly,
        Width:           ResultWidth,
        CloseAction:     UpdateAction.Ok);

    /// <summary>
    /// The sentence comes from ErrorSentence. The single default button and a close both map to
    /// CancelUpdate.
    /// </summary>
    public static UpdateWindowContent Error(Localization l, UpdateErrorKind kind) => new(
        Kind:            UpdateWindowKind.Error,
        WindowName:      WindowTitleWords.Text(l),
        TitleBarText:    null,
        Heading:         ErrorTitleWords.Text(l),
        Text:            ErrorSentence(l, kind),
        Notes:           null,
        CheckboxLabel:   null,
        Progress:        null,
        IsIndeterminate: false,
        ProgressText:    null,
        LeadingButtons:  Array.Empty<UpdateWindowButton>(),
        TrailingButtons: new[] { new UpdateWindowButton(UpdateAction.CancelUpdate, CancelUpdateWords.Text(l), true) },
        CaptionButtons:  UpdateCaptionButtons.CloseOnly,
        Width:           ResultWidth,
        CloseAction:     UpdateAction.CancelUpdate);

    /// <summary>
    /// The three named kinds each get their own sentence. Any other value, including an integer
    /// cast to UpdateErrorKind that names no member, falls through to the installer-launch
    /// sentence.
    /// </summary>
    public static string ErrorSentence(Localization l, UpdateErrorKind kind) => kind switch
    {
        UpdateErrorKind.CheckFailed => ErrorCheckWords.Text(l),
        UpdateErrorKind.DownloadFailed => ErrorDownloadWords.Text(l),
        UpdateErrorKind.VerificationFailed => ErrorSignatureWords.Text(l),
        _ => ErrorInstallWords.Text(l),
    };
}

// The release notes' line kinds: a line starting "- " or "* " is a list item (the marker itself
// dropped), any other line is body text with its leading '#' markers dropped. Lines are trimmed;
// blank lines dropped.
public static class ReleaseNotes
{
    /// <summary>
    /// A null input is treated as empty text and yields an empty list. Blocks come out in source
    /// line order.
    /// </summary>
    public static IReadOnlyList<ReleaseNotesBlock> Parse(string? markdown)
    {
        var result = new List<ReleaseNotesBlock>();
        // Removing carriage returns turns CRLF line endings into plain LF before the split on
        // '\n'.
        string normalized = (markdown ?? "").Replace("\r", "", StringComparison.Ordinal);
        foreach (string raw in normalized.Split('\n'))
        {
            // Trimming first means an indented "  - item" still counts as a list item, and a line
            // of only whitespace counts as blank.
            string line = raw.Trim();
            if (line.Length == 0)
                continue;
            // The marker needs its trailing space: "- Fixed crash" becomes the list item "Fixed
            // crash", while "-Fixed" stays body text. "## Fixes" becomes the body block "Fixes". A
            // line made only of '#' characters becomes a body block with empty text.
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                result.Add(new ReleaseNotesBlock(line[2..].Trim(), IsListItem: true));
            else
                result.Add(new ReleaseNotesBlock(line.TrimStart('#').Trim(), IsListItem: false));
        }
        return result;
    }
}

// A byte count in decimal units (1000-based, not 1024-based) with unit labels in the app's
// language and the language's own decimal separators. Counts below one megabyte are shown as
// whole kilobytes.
public static class ByteCount
{
    /// <summary>
    /// The thresholds are decimal, so 1,000,000 bytes is already 1 MB and 1,000,000,000 bytes is 1
    /// GB.
    /// </summary>
    public static string Format(long bytes, Localization l)
    {
        // A null Localization falls back to English unit labels and the "en" culture for number
        // formatting.
        AppLanguage lang = l?.Language ?? AppLanguage.En;
        CultureInfo culture = l?.FormattingCulture ?? CultureInfo.GetCultureInfo("en");
        (string kb, string mb, string gb) = lang switch
        {
            AppLanguage.Ru => ("КБ", "МБ", "ГБ"),
            AppLanguage.Fr => ("Ko", "Mo", "Go"),
            _ => ("KB", "MB", "GB"),
        };
        // For example, 1,234,567,890 bytes rounds to 1.23 and shows as "1.23 GB". The "0.##"
        // format drops trailing zeros, so 2,000,000,000 bytes shows as "2 GB". Under a culture
        // that uses a comma as its decimal separator, the first value becomes "1,23" followed by
        // the label.
        if (bytes >= 1_000_000_000L)
        {
            double value = Math.Round(bytes / 1e9, 2);
            return value.ToString("0.##", culture) + " " + gb;
        }
        if (bytes >= 1_000_000L)
        {
            // One decimal place is kept here. For example, 1,260,000 bytes gives 1.26, which
            // rounds to "1.3 MB", and 5,000,000 bytes gives "5 MB".
            double value = Math.Round(bytes / 1e6, 1);
            return value.ToString("0.#", culture) + " " + mb;
        }
        // Kilobytes are rounded to a whole number. Math.Round's default rounds midpoints to even,
        // so 1,499 bytes shows as 1 KB and 2,500 bytes as 2 KB. A negative count is shown as 0 KB.
        long kilobytes = (long)Math.Round(bytes / 1000.0);
        return Math.Max(0L, kilobytes).ToString(culture) + " " + kb;
    }
}
