using System.Globalization;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using Tokens = Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>The app sidebar — the expanded menu rail and the bubble that compacts it. Each
/// platform supplies the paint; these facts and the layout decisions are shared so the menu
/// behaves (and reads) the same everywhere.</summary>
public static class AppSidebar
{
    /// <summary>The expanded rail's width, in points.</summary>
    public const double Width = 272;

    /// <summary>The compact rail's width, in points.</summary>
    public const double CompactWidth = 89;

    /// <summary>The preference key for whether the shell shows the compact rail.</summary>
    public const string CompactViewKey = "sidebar.compact";

    /// <summary>The grip column's width, in points.</summary>
    public const double ColumnWidth = 44;

    /// <summary>The pages the sidebar lists, in order, for a plan — Transcripts on the Free plan,
    /// Meetings and Statistics on a paid plan, neither without a plan.</summary>
    public static IReadOnlyList<SidebarPage> Pages(WorkspacePlan? plan)
    {
        // Rooms leads the list for every plan, including none.
        List<SidebarPage> pages = [SidebarPage.Rooms];
        if (plan is { } p)
        {
            // Only a known plan adds a second row: Free gets Transcripts, Pro and Ultra get
            // Meetings, and a null plan adds neither.
            pages.Add(p == WorkspacePlan.Free ? SidebarPage.Transcripts : SidebarPage.Meetings);
        }
        pages.Add(SidebarPage.Assistant);
        // Statistics needs a plan other than Free, so for example Pro lists seven rows and a null
        // plan lists five.
        if (plan is { } plan2 && plan2 != WorkspacePlan.Free)
        {
            pages.Add(SidebarPage.Statistics);
        }
        pages.Add(SidebarPage.WhatsUp);
        pages.Add(SidebarPage.WorkspaceSettings);
        pages.Add(SidebarPage.InvitePeople);
        return pages;
    }

    /// <summary>The page's badge on a plan.</summary>
    public static SidebarPageBadge Badge(this SidebarPage page, WorkspacePlan? plan) => (page, plan) switch
    {
        (_, null) => SidebarPageBadge.None,
        (SidebarPage.Assistant, WorkspacePlan.Ultra) => SidebarPageBadge.None,
        (SidebarPage.Assistant, _) => SidebarPageBadge.Ultra,
        (SidebarPage.WhatsUp, WorkspacePlan.Ultra) => SidebarPageBadge.Beta,
        (SidebarPage.WhatsUp, _) => SidebarPageBadge.Ultra,
        _ => SidebarPageBadge.None
    };

    /// <summary>The web page's path under the workspace, or null for a page the app shows
    /// natively (Rooms) — the rail's open-in-browser action takes this.</summary>
    public static string? WebPage(this SidebarPage page) => page switch
    {
        SidebarPage.Rooms => null,
        SidebarPage.Meetings => "meetings",
        SidebarPage.Transcripts => "transcripts",
        SidebarPage.Assistant => "meetings/ask",
        SidebarPage.Statistics => "statistics",
        SidebarPage.WhatsUp => "whats-up",
        SidebarPage.InvitePeople => "invite",
        _ => "settings"
    };

    /// <summary>The waiting-room worklist badge's text — the open count as it stands, "99+" past
    /// ninety-nine, or none at all when the worklist is empty.</summary>
    public static string? WaitingCountText(int waiting)
    {
        // Zero and negative counts give null, so no badge shows; 99 reads "99" and 100 reads
        // "99+".
        return waiting > 0 ? waiting <= 99 ? waiting.ToString(CultureInfo.InvariantCulture) : "99+" : null;
    }

    /// <summary>
    /// This key is both looked up and compared against its own lookup result in BubbleLabel, so the
    /// two uses must stay the same string.
    /// </summary>
    private const string BubbleLabelKey = "workspace.sidebar.bubbleLabel";

    /// <summary>The compact bubble's accessibility label — the workspace and its plan as one
    /// sentence; the plan-less product falls back to the workspace's name alone.</summary>
    public static string BubbleLabel(string name, WorkspacePlan? plan, Localization l)
    {
        string? planName = PlanName(plan);
        if (planName == null)
        {
            // With no plan the name is returned as is, and no localized format is read.
            return name;
        }
        // The plan name goes in untranslated, since PlanName gives the same word in every
        // language.
        string planPhrase = l.Format("workspace.sidebar.planBadge", planName);
        // The indexer handing back the key itself is taken to mean no sentence is defined for it,
        // so the label falls back to joining the name and the plan phrase with a comma rather than
        // formatting the key.
        return l[BubbleLabelKey] == BubbleLabelKey ? $"{name}, {planPhrase}" : l.Format(BubbleLabelKey, name, planPhrase);
    }

    /// <summary>The plan's display name — "Ultra", "Pro" or "Free" — which never changes between
    /// languages; null with no workspace at all.</summary>
    public static string? PlanName(WorkspacePlan? plan) => plan switch
    {
        WorkspacePlan.Free => "Free",
        WorkspacePlan.Pro => "Pro",
        WorkspacePlan.Ultra => "Ultra",
        _ => null
    };

    /// <summary>The bubble's paint for a plan: Indigo on white for Pro, burgundy on ivory for
    /// Ultra. Any other case falls back to the workspace mark and the primary text colour.</summary>
    public static (TaltenorColor Fill, TaltenorColor Text) BubblePaint(WorkspacePlan? plan) => plan switch
    {
        WorkspacePlan.Pro => (Tokens.Colors.Indigo, Tokens.Colors.White),
        WorkspacePlan.Ultra => (Tokens.Colors.Burgundy, Tokens.Colors.Ivory),
        _ => (Tokens.Colors.WorkspaceMark.OnLight(Tokens.Light.Hover), Tokens.Colors.Text.Primary)
    };

    /// <summary>The menu title key for a page.</summary>
    public static string TitleKey(this SidebarPage page) => page switch
    {
        SidebarPage.Rooms => "workspace.menu.rooms",
        SidebarPage.Meetings => "workspace.menu.meetings",
        SidebarPage.Transcripts => "workspace.menu.transcripts",
        SidebarPage.Assistant => "workspace.menu.assistant",
        SidebarPage.Statistics => "workspace.menu.statistics",
        SidebarPage.WhatsUp => "workspace.menu.comingUp",
        SidebarPage.WorkspaceSettings => "workspace.menu.pageSettings",
        _ => "workspace.menu.invite"
    };

    /// <summary>The menu row's icon for a page.</summary>
    public static TaltenorIcon Icon(this SidebarPage page) => page switch
    {
        SidebarPage.Rooms => TaltenorIcon.SpeakerGrid,
        SidebarPage.Meetings or SidebarPage.Transcripts => TaltenorIcon.FileText,
        SidebarPage.Assistant => TaltenorIcon.Sparkles,
        SidebarPage.Statistics => TaltenorIcon.Chart,
        SidebarPage.WhatsUp => TaltenorIcon.CalendarDays,
        SidebarPage.WorkspaceSettings => TaltenorIcon.Settings,
        _ => TaltenorIcon.UserPlus
    };

    /// <summary>The "Rooms" page's menu name.</summary>
    public static readonly WindowsWords Rooms = new("workspace.menu.rooms", "Rooms");

    /// <summary>The "Opens in your browser" hint for a web page's row.</summary>
    public static readonly WindowsWords OpensInBrowser =
        new("workspace.sidebar.opensInBrowser", "Opens in your browser");

    /// <summary>A page row's accessibility name and help text — the title, the waiting-room
    /// count on Invite people, and an "Opens in your browser" hint on the web pages.</summary>
    public static string AccessibleName(this SidebarPage page, Localization l, int waiting = 0)
    {
        var parts = new List<string> { page.Title(l) };
        // The waiting count is added only on Invite people and only when positive, so the default
        // of zero leaves it out.
        if (page == SidebarPage.InvitePeople && waiting > 0)
        {
            parts.Add(l.FormatCount("invitePeople.waitingBadge", waiting));
        }
        // Every page but Rooms has a web path, so Rooms is the only row without the browser hint.
        if (page.WebPage() != null)
        {
            parts.Add(OpensInBrowser.Text(l));
        }
        // The parts keep their order of title, count, then hint, joined with a comma and a space.
        return string.Join(", ", parts);
    }

    /// <summary>The page's title — Rooms takes its own words, every other page its menu key.</summary>
    public static string Title(this SidebarPage page, Localization l) =>
        page == SidebarPage.Rooms ? Rooms.Text(l) : l[page.TitleKey()];
}

/// <summary>The rule every platform's left menu applies when a row's cell is rebuilt for a
/// different page — a cell that is not the one on screen is built fresh; the one on screen is
/// updated in place when its shapes fit the new page's and rebuilt when they do not.</summary>
public static class BubbleCellRefresh
{
    /// <summary>What to do with the bubble's row cell for a different page.</summary>
    public enum Step
    {
        /// <summary>The row is not on screen: build it fresh.</summary>
        Build,

        /// <summary>The row is on screen and its shapes do not fit the new page's: rebuild in
        /// place.</summary>
        Rebuild,

        /// <summary>The row is on screen and its shapes fit the new page's: update in place.</summary>
        UpdateInPlace
    }

    /// <summary>The step for a row's cell when it shows the page at hand.</summary>
    public static Step For(bool isShown, bool isSameSize) =>
        isShown ? (isSameSize ? Step.UpdateInPlace : Step.Rebuild) : Step.Build;

    /// <summary>Whether a row also asks for a rebuild — only a row that was not updated in place
    /// and does not already hold the item at hand.</summary>
    public static bool RebuildsAfterUpdate(bool updated, bool isSameItem) => !updated && !isSameItem;
}
