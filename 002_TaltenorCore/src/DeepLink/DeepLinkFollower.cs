using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;

namespace Taltenor.Core.DeepLink;

/// <summary>
/// Turns an incoming link into the screen it names: WorkspaceStore.SelectAsync
/// for workspaces and the surfaces' joins for rooms and instant meetings.
/// </summary>
public sealed class DeepLinkFollower {
	readonly AuthSession Session;
	readonly WorkspaceStore Workspaces;
	readonly WorkspacesAPI Api;
	readonly LinkNotices Notices;
	readonly DeepLinkSurfaces Surfaces;
	readonly IReadOnlySet<string>? Schemes;

	public DeepLinkFollower(AuthSession session, WorkspaceStore workspaces, WorkspacesAPI api, LinkNotices notices, DeepLinkSurfaces surfaces, IReadOnlySet<string>? schemes = null) {
		this.Session = session;
		this.Workspaces = workspaces;
		this.Api = api;
		this.Notices = notices;
		this.Surfaces = surfaces;
		this.Schemes = schemes;
	}

	/// <summary>The link held while the session settles.</summary>
	public DeepLink? Pending { get; private set; }

	/// <summary>Links being awaited now. A test reads it to know nothing is still running.</summary>
	public int LinksInFlight { get; private set; }

	/// <summary>
	/// Sees any inbound URL before the parser. Returning true consumes the URL
	/// without it being routed as a deep link.
	/// </summary>
	public Func<Uri, bool>? Intercept { get; set; }

	public enum Outcome { Rejected, Intercepted, Held, Followed }

	// The task lets a test tell following has finished.
	public (Outcome, DeepLink?, Task) Handle(string raw) {
		// Only a string that parses as an absolute URI reaches Intercept. Anything else goes
		// straight to the parser.
		if (this.Intercept is { } intercept && Uri.TryCreate(raw, UriKind.Absolute, out Uri? interceptedUri) && intercept(interceptedUri)) {
			return (Outcome.Intercepted, null, Task.CompletedTask);
		}
		DeepLink? link = DeepLinkParser.Parse(raw, this.Schemes);
		if (link is not { }) {
			App.Log.Link("rejected a link that is not ours or is malformed");
			return (Outcome.Rejected, null, Task.CompletedTask);
		}
		switch (DeepLinkTimingRule.Decide(this.Session.State)) {
			case DeepLinkTiming.HoldUntilSessionSettles:
				App.Log.Link("held until the session is restored: " + Describe(link.Route));
				// Only one link is held, so a later held link replaces an earlier one.
				this.Pending = link;
				this.Surfaces.ShowMainWindow();
				return (Outcome.Held, link, Task.CompletedTask);
			default:
				return (Outcome.Followed, link, this.FollowAsync(link));
		}
	}

	/// <summary>Called when a sign-in settles into a signed-in session, and follows any held link.</summary>
	public Task SignedInAsync() {
		DeepLink? link = this.Pending;
		if (link is null) return Task.CompletedTask;
		// Pending is cleared before following, so a repeated call does not follow the same link
		// twice.
		this.Pending = null;
		App.Log.Link("following the held link: " + Describe(link.Route));
		return this.FollowAsync(link);
	}

	/// <summary>Called when a sign-in is abandoned or fails, and decides what a held link can still do.</summary>
	public Task SignedOutAsync() {
		DeepLink? link = this.Pending;
		if (link is null) return Task.CompletedTask;
		this.Pending = null;
		// A ticket still lets the link in without a session, because FollowAsync redeems it.
		if (link.HandoffTicket is { }) {
			App.Log.Link("following the held link with its handoff ticket: " + Describe(link.Route));
			return this.FollowAsync(link);
		}
		App.Log.Link("dropped the held link: Please sign in first");
		this.Notices.Show(new DeepLinkFailure.SignInRequired());
		return Task.CompletedTask;
	}

	public async Task FollowAsync(DeepLink link) {
		// The count rises before the first await and falls in finally, even when following throws.
		this.LinksInFlight++;
		try {
			// If the session is signed out by now the browser handoff is the
			// only way in, so the ticket is redeemed here.
			if (link.HandoffTicket is { } ticket && this.Session.State is AuthSession.SessionState.SignedOutState) {
				try {
					await this.Session.RedeemHandoffAsync(ticket);
				} catch (Exception error) {
					App.Log.Link("handoff redeem failed: " + error.GetType().Name);
				}
			}
			await this.FollowAsync(link.Route);
		} finally {
			this.LinksInFlight--;
		}
	}

	public async Task FollowAsync(DeepLinkRoute route) {
		// Every follow, including a swap retry, first clears the previous notice.
		this.Notices.Clear();
		switch (route) {
			case DeepLinkRoute.Home:
			case DeepLinkRoute.Settings:
				this.Surfaces.ShowMainWindow();
				break;

			case DeepLinkRoute.Web web:
				this.Surfaces.OpenWeb(WebUrl(web.Path));
				break;

			case DeepLinkRoute.Instant instant:
				User? user = this.Session.User;
				if (user is not { }) { this.Report(new DeepLinkFailure.SignInRequired(), route); return; }
				// False means another call is running, so the user is offered a swap instead of an
				// error.
				if (!await this.Surfaces.JoinInstantRoom(instant.Code, user.DisplayName)) this.OfferToSwapCalls(route);
				break;

			case DeepLinkRoute.Workspace workspace:
				try {
					Workspace selected = await this.Api.WorkspaceAsync(workspace.Slug);
					await this.Workspaces.SelectAsync(selected);
					this.Surfaces.ShowMainWindow();
				} catch (Exception error) {
					this.Report(Failure(error, isInstantRoom: false), route);
				}
				break;

			case DeepLinkRoute.WorkspaceById by:
				Workspace? member = await this.WorkspaceAsync(by.Id);
				if (member is not { }) { this.Report(new DeepLinkFailure.NoAccess(), route); return; }
				await this.Workspaces.SelectAsync(member);
				this.Surfaces.ShowMainWindow();
				break;

			case DeepLinkRoute.Room room:
				Room target;
				try { target = await this.Api.RoomAsync(room.WorkspaceSlug, room.RoomSlug); }
				catch (Exception error) { this.Report(Failure(error, isInstantRoom: false), route); return; }
				await this.JoinAfterSelectingWorkspaceAsync(target.WorkspaceId, target.Id, route);
				break;

			case DeepLinkRoute.RoomById by:
				await this.JoinAfterSelectingWorkspaceAsync(by.WorkspaceId, by.RoomId, route);
				break;
		}
	}

	/// <summary>What the app page of the web product is at. Relative references inside a page resolve against this.</summary>
	public static Uri WebUrl(string path) {
		// GetLeftPart drops the query and fragment. Trimming the slash means a base path "/app/"
		// plus "rooms" gives "/app/rooms".
		string baseText = AppEnvironment.WebBaseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/');
		// A null encoding falls back to empty, which opens the base path itself.
		string encoded = PercentEncoding.Encode(path, UrlCharacterSet.UrlPathAllowed) ?? string.Empty;
		return new Uri(baseText + (encoded.StartsWith('/') ? encoded : "/" + encoded));
	}

	/// <summary>
	/// Selects the room's workspace when another one is selected and the
	/// account holds it, then joins the room and loads its chat history.
	/// </summary>
	async Task JoinAfterSelectingWorkspaceAsync(string workspaceId, string roomId, DeepLinkRoute route) {
		// When the workspace is not held, the join still runs under the workspace already
		// selected.
		if (this.Workspaces.Selected?.Id != workspaceId && await this.WorkspaceAsync(workspaceId) is { } workspace) {
			await this.Workspaces.SelectAsync(workspace);
		}
		// Chat history loads only after a join succeeds.
		if (!await this.Surfaces.JoinRoom(roomId)) { this.OfferToSwapCalls(route); return; }
		if (this.Surfaces.LoadChatHistory is { } load) await load();
	}

	/// <summary>The first workspace the account holds with this id, fetched once when none is.</summary>
	async Task<Workspace?> WorkspaceAsync(string id) {
		Workspace? held = this.Workspaces.Workspaces.FirstOrDefault(candidate => candidate.Id == id);
		if (held is { }) return held;
		// The rows held may be the last sign-in's, so the list is reloaded
		// before the link is given up on.
		await this.Workspaces.LoadAsync(null);
		return this.Workspaces.Workspaces.FirstOrDefault(candidate => candidate.Id == id);
	}

	/// <summary>
	/// Only APIError maps to a specific failure; anything else is CouldNotOpen.
	/// </summary>
	static DeepLinkFailure Failure(Exception error, bool isInstantRoom) => error is APIError api
		? DeepLinkFailure.From(api, isInstantRoom)
		: new DeepLinkFailure.CouldNotOpen();

	void Report(DeepLinkFailure failure, DeepLinkRoute route) {
		App.Log.Link(Describe(route) + " failed: " + failure.GetType().Name);
		this.Notices.Show(failure);
		this.Surfaces.ShowMainWindow();
	}

	/// <summary>
	/// Offers to leave the running call and follow this link again.
	/// </summary>
	void OfferToSwapCalls(DeepLinkRoute route) {
		App.Log.Link(Describe(route) + " refused: already in a call");
		this.Notices.Show(
			new DeepLinkFailure.AlreadyInCall(),
			"workspace.joinByLink.leaveAndJoin",
			() => { _ = this.SwapAsync(route); }
		);
		this.Surfaces.ShowMainWindow();
	}

	async Task SwapAsync(DeepLinkRoute route) {
		// Without LeaveCall, the retried join can be refused again and offer the swap once more.
		if (this.Surfaces.LeaveCall is { } leave) await leave();
		await this.FollowAsync(route);
	}

	public static string Describe(DeepLinkRoute route) => route.GetType().Name;
}
