using System;
using System.Collections.Generic;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>Lo que hace una pompa de participante: su diámetro, el gesto del clic,
/// los items de su menú y el estado de la foto en curso.</summary>
public sealed record ParticipantTileInteraction(
    double Diameter,
    TileClick Click,
    Func<IReadOnlyList<TaltenorMenuItem>> MenuItems)
{
    /// <summary>La pompa cede el arrastre a la ventana cuando el puntero supera el umbral.</summary>
    public bool YieldsDragToWindow { get; init; }
    /// <summary>
    /// The defaults are an idle shot and no-op callbacks, so a remote bubble's interaction need not
    /// set them.
    /// </summary>
    public BubbleShotState Shot { get; init; } = new BubbleShotState.Idle();
    public Action OnAcceptShot { get; init; } = () => { };
    public Action OnDismissShot { get; init; } = () => { };
}

/// <summary>
/// Un <c>.bubble-tile</c>: la pompa del participante con el anillo de enfoque
/// (<see cref="FocusRing"/>) encima; el clic, el menú contextual, el teclado y el
/// arrastre sólo cuentan dentro del círculo.
/// </summary>
public sealed class ParticipantTile : ContentControl
{
    private readonly Grid _root = new();
    private readonly CircleShape _ring = new();
    private readonly TaltenorMenuWindow _menu = new();
    private readonly Localization _l;
    private ParticipantTileInteraction _interaction;
    private BubbleShotOverlay? _shot;

    public ParticipantTile(
        BubbleView bubble,
        ParticipantTileInteraction interaction,
        Localization l,
        bool keepsDark = false)
    {
        Bubble = bubble;
        _interaction = interaction;
        _l = l;
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        _root.Children.Add(bubble);       // la pompa primero, el anillo encima
        _root.Children.Add(_ring);
        if (keepsDark)
        {
            bubble.KeepsDark = true;
            AppTheme.KeepDark(this);
        }
        // The ring radius is half the diameter; a tile kept dark uses the accent's dark value.
        new FocusRing(this, _ring, interaction.Diameter / 2, keepsDark ? Colors.Accent.DarkValue : Colors.Accent);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Padding = new Thickness(0);
        Content = _root;
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleased;
        // Losing capture clears the press, so a later release runs no click.
        PointerCaptureLost += (_, _) => _pressedAt = null;
        ContextRequested += OnContextRequested;
        KeyDown += OnKeyDown;
        Apply();
    }

    /// <summary>La pompa (primer hijo del root).</summary>
    public BubbleView Bubble { get; }

    public ParticipantTileInteraction Interaction
    {
        get => _interaction;
        set
        {
            // Record equality compares the delegates by reference, so interactions built with
            // fresh lambdas are never equal.
            if (_interaction == value) return;
            string oldHelp = _interaction.Click.HelpText;
            _interaction = value;
            // The tooltip is reset only when the help text changed.
            if (oldHelp != value.Click.HelpText) ApplyHelp();
            UpdateShot();
        }
    }

    /// <summary>Un arrastre que supera el umbral se cede a quien escuche este evento.</summary>
    public event Action<ParticipantTile, PointerRoutedEventArgs>? DragRequested;

    private void Apply()
    {
        ApplyHelp();
        UpdateShot();
    }

    /// <summary>El texto de ayuda del gesto como tooltip; sin texto, sin tooltip.</summary>
    private void ApplyHelp()
    {
        string help = _interaction.Click.HelpText;
        ToolTipService.SetToolTip(this, string.IsNullOrEmpty(help) ? null : help);
    }

    /// <summary>La capa de la foto va dentro del tile, encima de la pompa; se rehace
    /// sólo cuando cambia el estado.</summary>
    private void UpdateShot()
    {
        BubbleShotState state = _interaction.Shot;
        // The overlay is kept while the shot state is equal and replaced when it differs.
        if (_shot is not null && _shot.State == state) return;
        if (_shot is not null) _root.Children.Remove(_shot);
        _shot = null;
        if (!state.IsActive) return;
        _shot = new BubbleShotOverlay(state, _interaction.Diameter,
            _interaction.OnAcceptShot, _interaction.OnDismissShot, _l)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Index 1 puts the overlay above the bubble at index 0 and below the ring, which stays
        // last.
        _root.Children.Insert(1, _shot);            // encima de la pompa, bajo el anillo
    }

    /// <summary>El gesto del tile desde el teclado o la accesibilidad: ejecuta la acción
    /// o abre el menú bajo la pompa.</summary>
    internal void Activate()
    {
        switch (_interaction.Click)
        {
            case TileClick.Run run:
                run.Action();
                break;
            case TileClick.OpenMenu:
                OpenAtAnchor(fromKeyboard: true);
                break;
        }
    }

    /// <summary>El menú anclado bajo el cuadrado de la pompa.</summary>
    private void OpenAtAnchor(bool fromKeyboard)
    {
        // Without a XamlRoot there is no screen position, and the menu does not open.
        if (ScreenBox() is not (var left, var top, var bottom)) return;
        _menu.OpenFrom(_interaction.MenuItems(), left, top, bottom, 0,
            TaltenorMenuEdge.Below, SystemAppearance.MenuTheme, fromKeyboard, 220);
    }

    /// <summary>El menú desde un punto del tile (clic y contextual con puntero): se
    /// abre bajo el cursor.</summary>
    private void OpenAtPointer(Point local)
    {
        if (ScreenPoint(local) is not { } point) return;
        // The same Y as top and bottom opens the menu right under the cursor.
        _menu.OpenFrom(_interaction.MenuItems(), point.X, point.Y, point.Y, 0,
            TaltenorMenuEdge.Below, SystemAppearance.MenuTheme, fromKeyboard: false,
            220);
    }

    // --- El gesto del componente ---------------------------------------------

    private Point? _pressedAt;
    private bool _becameDrag;

    private bool InsideCircle(Point local) =>
        TileDragSlop.IsInsideCircle(local.X, local.Y, _interaction.Diameter);

    /// <summary>Sólo el botón izquierdo dentro del círculo cuenta; cuando el tile cede el
    /// arrastre a la ventana, además captura el puntero.</summary>
    private void OnPressed(object sender, PointerRoutedEventArgs args)
    {
        PointerPoint point = args.GetCurrentPoint(this);
        // Presses outside the circle, or without the left button, stay unhandled and pass to what
        // is behind.
        if (!InsideCircle(point.Position) || !point.Properties.IsLeftButtonPressed) return;
        Focus(FocusState.Pointer);
        args.Handled = true;
        // Without drag yielding, the press is only recorded and the pointer is not captured.
        if (!_interaction.YieldsDragToWindow)
        {
            _pressedAt = point.Position;
            _becameDrag = false;
            return;
        }
        _pressedAt = point.Position;
        _becameDrag = false;
        CapturePointer(args.Pointer);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs args)
    {
        // Once a drag has been handed over, later moves are ignored.
        if (_pressedAt is not { } origin || !_interaction.YieldsDragToWindow || _becameDrag) return;
        Point now = args.GetCurrentPoint(this).Position;
        if (!TileDragSlop.IsDrag(origin.X, origin.Y, now.X, now.Y)) return;
        _becameDrag = true;
        // Clearing the press makes the coming release a no-op, so no click follows a drag.
        _pressedAt = null;
        // Capture is released before DragRequested, so the listener can take the pointer.
        ReleasePointerCapture(args.Pointer);
        DragRequested?.Invoke(this, args);
    }

    private void OnReleased(object sender, PointerRoutedEventArgs args)
    {
        if (_pressedAt is not { } origin) return;
        _pressedAt = null;
        ReleasePointerCapture(args.Pointer);
        if (_becameDrag) return;
        args.Handled = true;
        // A menu click opens at the press point, not the release point.
        if (_interaction.Click.OpensMenu) OpenAtPointer(origin);
        else if (_interaction.Click is TileClick.Run run) run.Action();
    }

    /// <summary>El menú contextual: con posición de puntero se abre bajo el cursor; sin
    /// ella, bajo la pompa.</summary>
    private void OnContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        args.Handled = true;
        if (args.TryGetPosition(this, out Point local))
        {
            // With a pointer, the context menu opens only for a tile whose click runs an action,
            // and only inside the circle.
            if (_interaction.Click.OpensMenu || !InsideCircle(local)) return;
            OpenAtPointer(local);
        }
        else OpenAtAnchor(fromKeyboard: true);
    }

    /// <summary>Enter y Space activan el tile; Esc descarta la foto en curso.</summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        switch (args.Key)
        {
            case VirtualKey.Enter:
            case VirtualKey.Space:
                Activate();
                args.Handled = true;
                break;
            // Escape is taken only while a shot is active; otherwise it keeps bubbling.
            case VirtualKey.Escape when _interaction.Shot.IsActive:
                _interaction.OnDismissShot();
                args.Handled = true;
                break;
        }
    }

    /// <summary>Un punto del tile en píxeles de pantalla, según la escala de la ventana.</summary>
    private PointInt32? ScreenPoint(Point local)
    {
        if (XamlRoot is not { } root) return null;
        // Converts view pixels to physical pixels. For example, local (10, 20) at scale 1.5
        // becomes client (15, 30) before ClientToScreen adds the window origin.
        double scale = root.RasterizationScale;
        nint hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(root.ContentIslandEnvironment.AppWindowId);
        Point client = TransformToVisual(null).TransformPoint(local);
        POINT point = new() { X = (int)Math.Round(client.X * scale), Y = (int)Math.Round(client.Y * scale) };
        // The return value is ignored; on failure the client coordinates are returned as they are.
        ClientToScreen(hwnd, ref point);
        return new PointInt32(point.X, point.Y);
    }

    /// <summary>El borde izquierdo, el de arriba y el de abajo de la pompa en pantalla.</summary>
    private (int Left, int Top, int Bottom)? ScreenBox()
    {
        if (ScreenPoint(new Point(0, 0)) is not { } topLeft) return null;
        // The bottom edge is taken at the diameter, not at the tile's height.
        if (ScreenPoint(new Point(0, _interaction.Diameter)) is not { } bottomLeft) return null;
        return (topLeft.X, topLeft.Y, bottomLeft.Y);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    /// <summary>
    /// Laid out like the Win32 POINT: two sequential 32-bit integers.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>El tile se anuncia como botón con el nombre de la pompa y se invoca
    /// como el teclado.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new TilePeer(this);

    private sealed class TilePeer(ParticipantTile owner)
        : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

        protected override bool IsControlElementCore() => true;

        /// <summary>
        /// Screen readers hear the bubble's description as the button name.
        /// </summary>
        protected override string GetNameCore() => owner.Bubble.Description;

        protected override string GetHelpTextCore() => owner._interaction.Click.HelpText;

        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// The shot overlay, when present, is the only child exposed; the bubble and ring are not
        /// listed.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() =>
            owner._shot is { } shot && FrameworkElementAutomationPeer.CreatePeerForElement(shot) is { } peer
                ? [peer] : [];

        /// <summary>
        /// Bounds are the bubble's diameter square, not the whole tile.
        /// </summary>
        protected override Rect GetBoundingRectangleCore() =>
            BubbleBounds.Of(owner, new Rect(0, 0, owner._interaction.Diameter, owner._interaction.Diameter),
                base.GetBoundingRectangleCore());

        public void Invoke() => owner.Activate();
    }
}

/// <summary>El gesto de cada pompa: la propia cambia de filtro con el clic y abre su
/// menú local; la de un remoto abre el menú del participante.</summary>
public static class ParticipantBubbleActions
{
    public static ParticipantTileInteraction Interaction(
        CallSession session,
        CallParticipant participant,
        double diameter,
        Localization l,
        bool yieldsDragToWindow = false,
        Action? onNeedsFullSize = null)
    {
        // Your own bubble: the click cycles the camera filter, the menu offers local items, and it
        // carries the session's shot state and callbacks.
        if (participant.IsLocal)
        {
            return new ParticipantTileInteraction(diameter,
                new TileClick.Run(l["room.bubbles.cycleFilter"], session.CycleOwnFilter),
                () => LocalItems(session, l))
            {
                YieldsDragToWindow = yieldsDragToWindow,
                Shot = session.Shot,
                OnAcceptShot = session.AcceptShot,
                OnDismissShot = session.DismissShot,
            };
        }
        // The second argument is true when the session has a member workspace id.
        ParticipantMenuModel model = new(participant, session.MemberWorkspaceId != null);
        return new ParticipantTileInteraction(diameter,
            new TileClick.OpenMenu(participant.DisplayName),
            () => model.Items(l, Actions(session, model, onNeedsFullSize)))
        {
            YieldsDragToWindow = yieldsDragToWindow,
        };
    }

    private static IReadOnlyList<TaltenorMenuItem> LocalItems(CallSession session, Localization l) =>
        new LocalBubbleMenu(session.PendingCameraEffects.Filter, session.AreOwnFiltersBlocked, session.IsCameraEnabled)
            .Items(l, new LocalBubbleMenu.Actions(session.SetOwnFilter, session.StartShot));

    /// <summary>Quitar a un participante se confirma con la ventana a tamaño completo.</summary>
    private static ParticipantMenuModel.Actions Actions(CallSession session, ParticipantMenuModel model, Action? onNeedsFullSize) =>
        new(
            percent => session.SetVolume(ParticipantMenuModel.Gain(percent), model.Identity),
            () => session.MuteForAll(model.Identity),
            () => session.ToggleHiddenVideo(model.Identity),
            () =>
            {
                session.PendingRemoval = model;
                onNeedsFullSize?.Invoke();
            });
}
