using Taltenor.Core.Observation;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Whether the current input device is the keyboard, and so whether focus rings are drawn.
/// </summary>
/// <remarks>
/// The app notes each input as it arrives and remembers whether the last one came from the
/// keyboard. There is one instance, shared by every view, so all of them show their rings
/// together.
/// </remarks>
public sealed class FocusVisibility : ObservableObject
{
    private bool _isKeyboardDriven;

    /// <summary>
    /// The constructor is private, so Shared is the only instance.
    /// </summary>
    private FocusVisibility() { }

    /// <summary>The one instance the app shares.</summary>
    public static FocusVisibility Shared { get; } = new();

    /// <summary>True while keyboard focus rings should be drawn.</summary>
    public bool IsKeyboardDriven
    {
        get => _isKeyboardDriven;
        private set => SetProperty(ref _isKeyboardDriven, value);
    }

    /// <summary>Records which device just spoke last, ringing only for the keyboard.</summary>
    public void Note(InputKind type) => IsKeyboardDriven = ShowsRings(type);

    /// <summary>Whether <paramref name="after"/> is a keyboard event.</summary>
    public static bool ShowsRings(InputKind after) => after == InputKind.KeyDown;
}
