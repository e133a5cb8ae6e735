using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.DeepLink;

/// <summary>
/// What answers a link once the app is running: bringing the main window
/// forward, opening a web page, and joining the room or instant meeting the
/// link names.
/// </summary>
public sealed class DeepLinkSurfaces {
	/// <summary>Brings a window of the main app forward.</summary>
	public required Action ShowMainWindow { get; init; }
	/// <summary>Opens a page of the web app in the browser.</summary>
	public required Action<Uri> OpenWeb { get; init; }
	/// <summary>Joins a room by its id. False when another call is already running.</summary>
	public required Func<string, Task<bool>> JoinRoom { get; init; }
	/// <summary>Joins an instant meeting by its code under a display name. False when another call is already running.</summary>
	public required Func<string, string, Task<bool>> JoinInstantRoom { get; init; }
	/// <summary>
	/// Loads the open conversation's history for a room reached by a link.
	/// Null on a target with no chat screen.
	/// </summary>
	public Func<Task>? LoadChatHistory { get; init; }
	/// <summary>Leaves the running call before a link's join is retried.</summary>
	public Func<Task>? LeaveCall { get; init; }
}
