/*
 * Builds a round feedback button from layered shapes and an icon, and ties its fill color to the
 * hover and expanded states. Callers set IsExpanded. Each real change repaints the fill without
 * animation and, when the current automation peer is a ReportPeer, raises an ExpandCollapse
 * state-change event. ReportPeer adds the ExpandCollapse pattern to the default button peer and
 * reads state straight from the owner's field.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using System.Collections.Generic;
using AutomationPeer = Microsoft.UI.Xaml.Automation.Peers.AutomationPeer;

#nullable enable

namespace Taltenor.App.Windows;

/// <summary>
/// 画面右下の「ひかえ」(フィードバック)ボタン。
/// 影付きの円 + 塗り + 細い外周 + メガホンのアイコン。ダイアログが開いている間は色チップを保つ。
/// </summary>
internal sealed class ReportButton : PlainButton
{
    /// <summary>
    /// The only layer whose color changes after construction; OnStateChanged repaints it.
    /// </summary>
    private readonly CircleShape _fill = new();
    private bool _isExpanded;

    public ReportButton(Localization l)
    {
        // The focus ring radius of 22 below is half of this size, so the ring follows the circle's
        // edge.
        Width = 44;
        Height = 44;

        var root = new Grid();
        // 影の確定値はコンストラクタ引数(plainShadowSpec family)。closed 0.4
        root.Children.Add(new CircleShape
        {
            ShapeShadow = new ShadowSpec(Web.Shadow(0.4), Radius: 12, X: 0, Y: 8),
        });
        // The order of Children sets the drawing order: shadow circle, fill, hairline outline,
        // icon, and the focus ring on top.
        root.Children.Add(_fill);
        root.Children.Add(new CircleShape
        {
            Stroke = WebPaint.Brush(Web.Hairline(0.08)),
            StrokeThickness = 0.5,
        });

        var icon = IconView.Create(TaltenorIcon.Megaphone, 18, Web.Ink);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(icon);

        // control-ring = ボタンの外周。
        var ring = new ContinuousRectangle();
        root.Children.Add(ring);
        // The instance is discarded, so it is created only for its effect on this button and ring.
        _ = new FocusRing(this, ring, 22, Tokens.Colors.Accent);

        Content = root;

        // The automation id comes from the icon name rather than the localized title, so it does
        // not change with the language.
        AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(TaltenorIcon.Megaphone));
        void ApplyTexts()
        {
            var title = l["feedback.button.label"];
            AutomationProperties.SetName(this, title);
            ToolTipService.SetToolTip(this, title);
        }
        // Apply the texts once now, then register the same callback with
        // LocalizationEnvironment.Follow.
        ApplyTexts();
        LocalizationEnvironment.Follow(this, l, ApplyTexts);
        // Paint the starting color without animation; both flags are false here, so the fill
        // starts as Elevated.
        OnStateChanged(animate: false);
    }

    /// <summary>ダイアログが開いているか(開いている間は色チップを保つ)。</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // This early return stops duplicate automation events when the value is unchanged.
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            OnStateChanged(animate: false);
            // 支援技術にも開閉を返す
            if (FrameworkElementAutomationPeer.FromElement(this) is ReportPeer peer)
            {
                // Passing !value as the old state is valid only because the early return
                // guarantees the old value differed.
                peer.RaiseExpandCollapse(wasExpanded: !value, isExpanded: value);
            }
        }
    }

    protected override void OnStateChanged(bool animate)
    {
        // 開いている間はホバーを外しても色チップを保つ
        var fillColor = IsHovered || _isExpanded ? Tokens.Colors.Hover : Tokens.Colors.Elevated;
        _fill.SetFillColor(fillColor, animate ? 0.12 : 0);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ReportPeer(this);

    /// <summary>
    /// 「ひかえ」の ExpandCollapse provider。
    /// InvokeProvider は ButtonAutomationPeer 既定が解決する。
    /// 開いている間の Expand 呼出しは no-op。
    /// </summary>
    private sealed class ReportPeer : ButtonAutomationPeer, IExpandCollapseProvider
    {
        private readonly ReportButton _owner;

        public ReportPeer(ReportButton owner) : base(owner)
        {
            _owner = owner;
        }

        public ExpandCollapseState ExpandCollapseState =>
            _owner._isExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

        public void Expand()
        {
            if (!_owner._isExpanded)
            {
                // This only invokes the button. The expanded state changes only when something
                // sets IsExpanded.
                Invoke();
            }
        }

        public void Collapse() { }

        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface is PatternInterface.ExpandCollapse ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// With no children, the shapes and icon are hidden from the automation tree, leaving the
        /// button as a single node.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => [];

        public void RaiseExpandCollapse(bool wasExpanded, bool isExpanded)
        {
            RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
                wasExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed,
                isExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
        }
    }
}
