namespace Taltenor.Core.Windows.Events;

/// <summary>What the events tray hangs from (<see cref="EventsTrayPlacements"/>).</summary>
public enum EventsTrayPlacement { Timer, TopCenter, Floating }
