/*
 * Collects the menu bar's callbacks into one record with init-only properties, so the creator sets
 * only the handlers it needs in an object initializer.
 */
using System;
using Taltenor.Core.APIClient;
using Taltenor.Core.Devices;

namespace Taltenor.Core.App;

/// <summary>
/// ViewModel-shaped handler bundle invoked by the platform-native menu bar
/// shell.
/// </summary>
public sealed record MenuBarActions
{
    /// <summary>
    /// Each handler defaults to an empty lambda, so the shell can call any of them without a null
    /// check unless a caller explicitly assigns null.
    /// </summary>
    public Action OpenMainWindow { get; init; } = () => { };
    public Action Refresh { get; init; } = () => { };
    public Action OpenSettings { get; init; } = () => { };
    public Action HideAnnotations { get; init; } = () => { };
    public Action CheckForUpdates { get; init; } = () => { };
    public Action<string> JoinRoom { get; init; } = _ => { };
    public Action LeaveCall { get; init; } = () => { };
    public Action ToggleFloatingLock { get; init; } = () => { };
    public Action StartQuickRoom { get; init; } = () => { };
    public Action<Workspace> SelectWorkspace { get; init; } = _ => { };
    /// <summary>
    /// The default ignores both arguments.
    /// </summary>
    public Action<DeviceKind, string> SelectDevice { get; init; } = (_, _) => { };
    public Action ToggleSlackStatus { get; init; } = () => { };
    public Action ToggleLoginItem { get; init; } = () => { };
    public Action RevealLogs { get; init; } = () => { };
    public Action SignOut { get; init; } = () => { };
    /// <summary>
    /// As a record, this supports a with expression that copies every handler and swaps just one.
    /// </summary>
    public Action Quit { get; init; } = () => { };
}
