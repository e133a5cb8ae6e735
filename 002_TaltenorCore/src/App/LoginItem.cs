// LoginItem.cs — the platform's login-item boundary (Apple:
// SMAppService.mainApp, AppDelegate.swift).
//
// Status is read live and never cached; `SetEnabled` maps true to register,
// false to unregister. "denied by system" (SMAppServiceStatus.requiresUserApproval)
// is a state readers must know: the registration exists but System Settings →
// General → Login Items must approve it, so it must never be shown as simply
// off — `IsDeniedBySystem` lets the caller say so and behave accordingly.

namespace Taltenor.Core.App;

public interface ILoginItem
{
    bool IsEnabled { get; }

    /// <summary>
    /// Can be true while the registration exists, so check it before treating a false IsEnabled as
    /// off.
    /// </summary>
    bool IsDeniedBySystem { get; }

    void SetEnabled(bool enabled);
}
