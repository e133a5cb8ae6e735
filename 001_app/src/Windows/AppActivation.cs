using System;

namespace Taltenor.App.Windows;

/// <summary>
/// Tells listeners when the app has become active again.
/// </summary>
public static class AppActivation
{
    public static event Action? BecameActive;

    /// <summary>
    /// Does nothing when no listener is subscribed; listeners run on the caller's thread.
    /// </summary>
    internal static void NoteBecameActive() => BecameActive?.Invoke();
}
