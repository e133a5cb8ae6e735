using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;

/// <summary>Plan badge — a 6-pt pill, height 18: "Ultra" ivory on burgundy,
/// "Pro" white on indigo, nothing for the free plan.</summary>
public sealed class PlanBadge : Grid
{
    private PlanBadge(string text, TaltenorColor ink, TaltenorColor fill, Localization localization)
    {
        // The height is fixed at 18. The width follows the word plus 7 on each side, so a longer
        // word widens the badge instead of being cut.
        Height = 18;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new ContinuousRectangle { Radius = 6, Fill = WebPaint.Brush(fill) });
        var word = WebSurfaces.Text(text, MacFace.Ui, 11, ink, 600, tracking: 0.22);
        word.Margin = new Thickness(7, 0, 7, 0);
        word.VerticalAlignment = VerticalAlignment.Center;
        word.TextTrimming = TextTrimming.None; // Never ellipsised.
        // The word stays out of the automation tree; the badge itself carries the name.
        AutomationProperties.SetAccessibilityView(word, AccessibilityView.Raw);
        Children.Add(word);
        // The spoken name comes from the localized format wrapping the word, not from the word's
        // own text element.
        AutomationProperties.SetName(this, localization.Format("workspace.sidebar.planBadge", text));
    }

    /// <summary>The badge, or null when the plan shows no badge.</summary>
    public static PlanBadge? Create(WorkspacePlan? plan, Localization localization) =>
        Look(plan) is var (text, ink, fill) ? new(text, ink, fill, localization) : null;

    /// <summary>(text, ink, fill) for the badged plans; null for null and free.</summary>
    public static (string Text, TaltenorColor Ink, TaltenorColor Fill)? Look(WorkspacePlan? plan) => plan switch
    {
        WorkspacePlan.Pro => ("Pro", Tokens.Colors.White, Tokens.Colors.Indigo),
        WorkspacePlan.Ultra => ("Ultra", Tokens.Colors.Ivory, Tokens.Colors.Burgundy),
        _ => null,
    };

    /// <summary>Exposed as a single text element with no children.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new BadgePeer(this);

    private sealed class BadgePeer : FrameworkElementAutomationPeer
    {
        public BadgePeer(FrameworkElement owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Text;
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// Returning no children backs up the Raw view on the word, so the badge is read as one
        /// text element under the name set at construction.
        /// </summary>
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() =>
            new System.Collections.Generic.List<AutomationPeer>();
    }
}
