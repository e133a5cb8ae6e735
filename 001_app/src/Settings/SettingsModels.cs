/*
 * Gathers the services the settings screens use into one record, with replaceable delegates for
 * notification state, opening system pages, the architecture check and downloads, plus a shared
 * activation event. FocusCarry finds the focused control before a container's content is rebuilt,
 * recording its type, automation name and index among controls of that type. After the rebuild it
 * looks up a matching control in the new tree. ChoiceButton reports itself to UI Automation as a
 * selectable item.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Updates;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Devices;
using Taltenor.Core.Notifications;
using Taltenor.Core.Preferences;
using System;
using System.Diagnostics;
using System.Linq;

namespace Taltenor.App.Settings
{
    internal sealed record SettingsModels(
        AuthSession Session,
        PreferencesStore Preferences,
        WorkspacesAPI Api,
        Localization Localization,
        DeviceCatalog Devices,
        DeviceSettings DeviceSettings,
        CallSession? Call = null
    )
    {
        /// <summary>
        /// Defaults to reporting notifications as on; init lets a caller replace the query.
        /// </summary>
        public Func<SystemNotificationState> NotificationSetting { get; init; } =
            () => SystemNotificationState.On;

        /// <summary>
        /// UseShellExecute is needed so the shell resolves the ms-settings URI instead of looking
        /// for an executable.
        /// </summary>
        public Action OpenNotificationSettings { get; init; } = () =>
            Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true });

        public bool LoadsIntegrations { get; init; } = true;
        /// <summary>
        /// Kept as a Func so the check runs when called, not when the record is built.
        /// </summary>
        public Func<bool> IsX64BuildOnArm { get; init; } = () => Updater.IsX64BuildOnArm;

        public Action OpenDownloads { get; init; } = ArmBuildCard.OpenDownloads;

        /// <summary>
        /// With no setter, a `with` copy shares this same SettingsActivation instance, so
        /// subscribers see raises from either record.
        /// </summary>
        public SettingsActivation Activation { get; } = new();
    }

    /// <summary>
    /// Raise invokes every subscriber and does nothing when there are none.
    /// </summary>
    internal sealed class SettingsActivation
    {
        public event Action? Activated;

        public void Raise() => Activated?.Invoke();
    }

    /// <summary>
    /// Restores focus across a rebuild of a container's content. Does nothing when no
    /// control inside the container held focus, or when the matching control is
    /// disabled or already focused.
    /// </summary>
    internal static class FocusCarry
    {
        public static void Rebuild(FrameworkElement container, Action rebuild)
        {
            // Must be read before rebuild, since afterwards the old focused control may no longer
            // be in the container.
            var focus = Held(container);
            rebuild();

            if (focus is null)
            {
                return;
            }

            // Forces layout so the new content's visual tree exists before Controls walks it.
            container.UpdateLayout();

            // Match by control type, then by automation name, falling back to the
            // position among the controls of that type.
            var same = Controls(container).Where(control => control.GetType() == focus.Value.Kind).ToList();
            // Example: the third TextBox (Position 2) had no name, so lookup by name is skipped
            // and same[2] is used if at least three TextBoxes exist. Otherwise target is null. A
            // name that matches nothing also falls back to position.
            var target = (focus.Value.Signature.Length > 0
                    ? same.FirstOrDefault(control => AutomationProperties.GetName(control) == focus.Value.Signature)
                    : null)
                ?? (focus.Value.Position < same.Count ? same[focus.Value.Position] : null);

            if (target is null || !target.IsEnabled || target.FocusState != FocusState.Unfocused)
            {
                return;
            }

            // Reuses keyboard focus state so the keyboard focus indicator reappears; other focus
            // is replayed as programmatic.
            target.Focus(focus.Value.Tab);

            // Put the caret at the end of the text.
            if (target is TextBox box)
            {
                box.Select(box.Text.Length, 0);
            }
        }

        private static (Type Kind, string Signature, int Position, FocusState Tab)? Held(FrameworkElement container)
        {
            // Null when the container isn't in a XAML root or the focused element isn't a Control.
            if (container.XamlRoot is not { } root
                || FocusManager.GetFocusedElement(root) is not Control focused)
            {
                return null;
            }

            // IndexOf gives -1 when the focused control lies outside this container.
            var position = Controls(container).Where(control => control.GetType() == focused.GetType()).ToList().IndexOf(focused);
            if (position < 0)
            {
                return null;
            }

            var tab = focused.FocusState == FocusState.Keyboard ? FocusState.Keyboard : FocusState.Programmatic;
            // A null automation name becomes an empty string, which Rebuild treats as no name.
            return (focused.GetType(), AutomationProperties.GetName(focused) ?? "", position, tab);
        }

        /// <summary>
        /// Depth-first pre-order walk: each control comes before its descendants, and the walk also
        /// enters controls' template children, so positions follow visual tree order.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(DependencyObject parent)
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is Control control)
                {
                    yield return control;
                }

                foreach (var descendant in Controls(child))
                {
                    yield return descendant;
                }
            }
        }
    }

    internal sealed class ChoiceButton : PlainButton
    {
        public bool IsChosen { get; init; }

        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
            new ChoicePeer(this);

        /// <summary>
        /// Exposes the SelectionItem pattern so assistive tools read IsChosen as selected state;
        /// Select and AddToSelection click the button through Invoke.
        /// </summary>
        private sealed class ChoicePeer(ChoiceButton owner) :
            Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(owner),
            Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider
        {
            public bool IsSelected => owner.IsChosen;

            public Microsoft.UI.Xaml.Automation.Provider.IRawElementProviderSimple SelectionContainer => null!;

            public void AddToSelection() => Invoke();

            public void RemoveFromSelection()
            {
            }

            public void Select() => Invoke();

            /// <summary>
            /// Returns this peer only for SelectionItem; other patterns, such as Invoke, come from
            /// the button peer.
            /// </summary>
            protected override object? GetPatternCore(Microsoft.UI.Xaml.Automation.Peers.PatternInterface patternInterface) =>
                patternInterface is Microsoft.UI.Xaml.Automation.Peers.PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);
        }
    }
}
