using Taltenor.Core.Observation;
namespace Taltenor.Core.Windows;

/// Whether the quick-reply field under the floating panel is showing; the panel grows and shrinks around
/// it.
public sealed class FloatingQuickFieldState(): ObservableObject {
  #region Live state

  /// Whether the field is showing; the panel grows and shrinks around it.
  private bool _isOpen = false;
  public bool IsOpen {
    get => _isOpen;
    private set => this.SetProperty(ref _isOpen, value);
  }

  #endregion

  /// Told of each change: before the field opens and after it closes, so the panel can size for it.
  public Action<bool>? OnOpenChange { get; set; }

  #region Toggling

  /// Open the field; a no-op if it is already showing.
  public void Open(){
    if(IsOpen) { return; }

    // Fires before IsOpen flips, so the panel can grow before the field appears.
    OnOpenChange?.Invoke(true);
    IsOpen = true;
  }

  /// Close the field; no-op if not showing.
  public void Close(){
    if(!IsOpen) { return; }

    IsOpen = false;
    // Fires only after IsOpen is false, so the panel shrinks once the field is gone.
    OnOpenChange?.Invoke(false);
  }

  #endregion

  #region Applying persisted state

  /// Sets the remembered open/closed state for a freshly built panel, without telling the panel.
  public void SeedForSnapshot(bool open) {
    IsOpen = open;
  }

  public void Toggle(){
    // Goes through Open and Close so the callback order above still holds.
    if(IsOpen) {
      Close();
    }else{
      Open();
    }
  }

  #endregion
}
