/*
 * Tests workspaces and rooms through signed-in AppParts instances. SignedInAsync starts an app and
 * signs an account in, and SelectAsync picks a workspace by slug before room work, since Rooms and
 * Role follow the selection. Several tests sign in two or three accounts at once: one acts through
 * the API, the presence socket or a raw request, and the other polls until the change arrives.
 * Names and slugs get a random suffix, so each run creates distinct rooms and workspaces. Refusals
 * are checked by status or refusal code on APIError, and some through the localized text built
 * from the error.
 */
using System.Net.Http;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DeepLink;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Workspaces and rooms against the server's stand-in.</summary>
public class WorkspaceJobsTests
{
    /// <summary>
    /// English localization, used for reading links and for the expected error texts.
    /// </summary>
    private static readonly Localization L = new(AppLanguage.En);

    private static async Task<AppParts> SignedInAsync(string email, string password)
    {
        var app = await AppParts.StartAsync();
        await app.SignInAsync(email, password);
        return app;
    }

    /// <summary>
    /// First throws when the account has no workspace with that slug.
    /// </summary>
    private static Task SelectAsync(AppParts app, string slug) =>
        app.Workspaces.SelectAsync(app.Workspaces.Workspaces.First(w => w.Slug == slug));

    [Fact]
    public async Task Lists_my_workspaces_switches_with_my_role_and_remembers_the_choice()
    {
        await using var app = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        Assert.Contains("acme", app.Workspaces.Workspaces.Select(w => w.Slug));
        Assert.Contains("side-project", app.Workspaces.Workspaces.Select(w => w.Slug));

        // The role comes from the selected workspace: owner of acme, member of side-project.
        await SelectAsync(app, "acme");
        Assert.Equal(WorkspaceRole.Owner, app.Workspaces.Role);
        await SelectAsync(app, "side-project");
        Assert.Equal(WorkspaceRole.Member, app.Workspaces.Role);
        Assert.Equal(WorkspacePlan.Free, app.Workspaces.Selected?.Plan);
        Assert.Contains("standup", app.Workspaces.Rooms.Select(r => r.Slug));

        // A second app on the same service and defaults path restores the session, and the last
        // selected workspace comes back with it.
        await using var relaunch = await AppParts.StartAsync(app.Service, app.DefaultsPath);
        await relaunch.Session.RestoreAsync();
        // Settled is awaited so the restored selection is in place before it is read.
        await relaunch.Settled;
        Assert.Equal("side-project", relaunch.Workspaces.Selected?.Slug);
    }

    [Fact]
    public async Task Rooms_show_who_is_inside_and_which_are_locked_from_the_presence_socket()
    {
        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "acme");
        var suffix = Guid.NewGuid().ToString("N")[..6];
        // Both rooms are created by the owner; quiet is created second.
        var busy = (await ana.Workspaces.CreateRoomAsync("Busy", "busy-" + suffix))!;
        var quiet = (await ana.Workspaces.CreateRoomAsync("Quiet", "quiet-" + suffix))!; // newer: ahead by age alone
        await SelectAsync(ben, "acme");
        // Entering a room is sent over the presence socket, so it must be connected first.
        await AppParts.EventuallyAsync(() => ana.Presence.Status is Core.Presence.PresenceSocket.Status.Connected);

        ana.Presence.Enter(busy.Id);
        await AppParts.EventuallyAsync(() => ben.Presence.Store.OccupantCount(busy.Id) == 1);
        // The other member sees the owner's user id as the single occupant.
        Assert.Equal(ana.Session.User!.Id, ben.Presence.Store.Occupants[busy.Id].Single());
        // Rooms are reloaded so their order reflects the new occupancy.
        await ben.Workspaces.ReloadRoomsAsync();
        var order = ben.Workspaces.Rooms.Select(r => r.Id).ToList();
        Assert.True(order.IndexOf(busy.Id) < order.IndexOf(quiet.Id)); // occupied rooms sort ahead of empty ones

        // The lock is set through the API and reaches the other member through the presence
        // socket.
        await ana.Api.SetRoomLockAsync(busy.Id, true);
        await AppParts.EventuallyAsync(() => ben.Presence.LockedRooms.Contains(busy.Id));
        // A knock on the locked room is reported as delivered.
        var knock = await ben.Api.KnockAsync(busy.Id);
        Assert.True(knock.Delivered);

        await ana.Api.SetRoomLockAsync(busy.Id, false);
        ana.Presence.Leave(busy.Id);
        // Unlocking and leaving clear both the lock and the occupant count on the other side.
        await AppParts.EventuallyAsync(() => !ben.Presence.LockedRooms.Contains(busy.Id) && ben.Presence.Store.OccupantCount(busy.Id) == 0);
    }

    [Fact]
    public async Task A_new_workspace_gets_a_slug_from_its_name_and_is_selected_with_me_as_owner()
    {
        await using var app = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        var name = "Night Owls " + Guid.NewGuid().ToString("N")[..6];

        // Slug.From derives the slug from the name; the new workspace is then selected, with the
        // creator as owner.
        var created = await app.Workspaces.CreateWorkspaceAsync(name, Slug.From(name));

        Assert.Equal(Slug.From(name), created.Slug);
        Assert.Equal(created.Id, app.Workspaces.Selected?.Id);
        Assert.Equal(WorkspaceRole.Owner, app.Workspaces.Role);
        // A slug already in use, acme, is refused with status 409.
        var taken = await Assert.ThrowsAsync<APIError>(() => app.Workspaces.CreateWorkspaceAsync("Acme again", "acme"));
        Assert.Equal(409, taken.Status);
    }

    [Fact]
    public async Task My_pending_join_requests_show_and_clear_when_answered()
    {
        await using var gus = await SignedInAsync("gus@taltenor.test", "gus-password-1");
        // This account starts with no workspace.
        Assert.True(gus.Workspaces.HasNoWorkspace);
        // NoWorkspaceView's model, on the account-scope socket AppDelegate hands it.
        var socket = gus.AccountSocket();
        // The second argument reloads the workspaces; the final check shows the reload ran after
        // the approval.
        using var requests = new Core.Windows.MyJoinRequestsModel(gus.Api.MyJoinRequestsAsync, () => gus.Workspaces.LoadAsync(), socket);
        requests.Start();
        // Both the first load and the socket connection must be in place, so the approval is not
        // pushed before the model listens.
        await AppParts.EventuallyAsync(() => requests.Phase == Core.Windows.MyJoinRequestsModel.LoadPhase.Loaded
            && socket.CurrentStatus is Core.Presence.PresenceSocket.Status.Connected);
        Assert.Equal("Acme", requests.Requests.Single().WorkspaceName);

        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        // The owner approves with a raw POST of approved: true to the request keyed by workspace
        // id and the requester's user id.
        await ana.Client.SendReturningData("POST", $"/workspaces/{requests.Requests[0].WorkspaceId}/join-requests/{gus.Session.User!.Id}",
            new { approved = true }, await ana.Session.AccessTokenForRequestAsync(), null);

        // The approval empties the list, and the reload selects the newly joined workspace.
        await AppParts.EventuallyAsync(() => requests.Requests.Count == 0 && gus.Workspaces.Selected?.Slug == "acme");
    }

    [Fact]
    public async Task Admins_create_rooms_and_members_are_refused()
    {
        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        await SelectAsync(ben, "acme");
        // A member can't manage rooms, and the server refuses the create with 403 even though the
        // client-side check is skipped.
        Assert.False(ben.Workspaces.CanManageRooms);
        var refused = await Assert.ThrowsAsync<APIError>(() => ben.Workspaces.CreateRoomAsync("Ben's room", "bens-room"));
        Assert.Equal(403, refused.Status);

        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "acme");
        var slug = "planning-" + Guid.NewGuid().ToString("N")[..6];
        var room = await ana.Workspaces.CreateRoomAsync("Planning", slug);
        // A room created this way is persistent and appears in Rooms without a reload.
        Assert.True(room!.IsPersistent);
        Assert.Contains(ana.Workspaces.Rooms, r => r.Slug == slug);
    }

    [Fact]
    public async Task A_quick_room_has_an_invite_link_and_the_free_plan_limit_is_refused()
    {
        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        await SelectAsync(ben, "side-project");

        var room = await ben.Workspaces.CreateInstantRoomAsync();
        Assert.True(room!.IsInstant);
        // With a path and a null room part, the link is the path on the server base URL: /i/{code}
        // becomes BaseUrl + i/{code}.
        var link = ShareLinks.Room("/i/" + room.InviteCode, null)!;
        Assert.Equal(new Uri(ben.Server.BaseUrl, "i/" + room.InviteCode), link);

        // The free plan allows one instant room, so the second create is refused with refusal code
        // instantRoomLimit and a limit of 1.
        var limit = await Assert.ThrowsAsync<APIError>(() => ben.Workspaces.CreateInstantRoomAsync());
        Assert.Equal("instantRoomLimit", limit.RefusalCode);
        Assert.Equal(1, limit.InstantRoomLimit);
    }

    [Fact]
    public async Task A_pasted_room_link_opens_that_room()
    {
        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        // Read turns the pasted link into a route, with no error for a well-formed room link.
        var (route, error) = JoinByLink.Read(new Uri(ben.Server.BaseUrl, "r/acme/lobby").AbsoluteUri, false, L);
        Assert.Null(error);
        Room? opened = null;
        // OpenAsync resolves the route through the surfaces given here; OpenRoom only records the
        // room it is handed.
        var failure = await JoinByLink.OpenAsync(route!, new JoinByLinkSurfaces
        {
            RoomBySlug = ben.Api.RoomAsync, RoomById = ben.Api.RoomAsync, OpenRoom = r => opened = r,
            DisplayName = () => ben.Session.User!.DisplayName, JoinInstantRoom = (_, _) => Task.FromResult(true),
        }, L);
        // No failure and the slug lobby show the link led to that room.
        Assert.Null(failure);
        Assert.Equal("lobby", opened?.Slug);
    }

    [Fact]
    public async Task Pinning_puts_the_room_first_and_a_member_without_the_right_gets_the_pin_failure()
    {
        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        await SelectAsync(ben, "side-project");
        var room = (await ben.Workspaces.CreateRoomAsync("Pinboard", "pinboard-" + Guid.NewGuid().ToString("N")[..6]))!;

        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "side-project");
        var theirs = ana.Workspaces.Rooms.First(r => r.Id == room.Id);
        // A member can't pin a room another member created; TogglePinAsync reports the Pin failure
        // instead of throwing.
        Assert.Equal(RoomActionFailure.Pin,
            await RoomActionFailures.TogglePinAsync(theirs, pinned => ana.Workspaces.UpdateRoomAsync(theirs, pinned: pinned), () => ana.Workspaces.Rooms));

        // The creator's pin succeeds and returns null, and the room moves to the head of the list
        // as pinned.
        Assert.Null(await RoomActionFailures.TogglePinAsync(room, pinned => ben.Workspaces.UpdateRoomAsync(room, pinned: pinned), () => ben.Workspaces.Rooms));
        Assert.Equal(room.Id, ben.Workspaces.Rooms.First().Id);
        Assert.True(ben.Workspaces.Rooms.First().IsPinned);
    }

    [Fact]
    public async Task A_copied_room_link_reads_back_as_that_room()
    {
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "acme");
        var lobby = ana.Workspaces.Rooms.First(r => r.Slug == "lobby");

        // The link is built from the workspace slug and the room slug; reading it back gives a
        // Room route carrying both.
        var link = ShareLinks.Room(ana.Workspaces.Selected!.Slug, lobby.Slug)!;

        var (route, _) = JoinByLink.Read(link.AbsoluteUri, false, L);
        var room = Assert.IsType<DeepLinkRoute.Room>(route);
        Assert.Equal(lobby.Id, (await ana.Api.RoomAsync(room.WorkspaceSlug, room.RoomSlug)).Id);
    }

    [Fact]
    public async Task Renaming_a_room_saves_and_a_taken_slug_is_refused()
    {
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "acme");
        var room = (await ana.Workspaces.CreateRoomAsync("Retro", "retro-" + Guid.NewGuid().ToString("N")[..6]))!;

        // Saving with slug lobby, already taken in acme, throws; SaveText maps the error to the
        // slug-taken message.
        var taken = await Assert.ThrowsAsync<APIError>(() => ana.Workspaces.SaveAsync(room, "Retro", "lobby"));
        Assert.Equal(L["workspace.roomSettings.errorSlugTaken"], RoomSettingsFailure.SaveText(taken, L));

        var newSlug = "retro-renamed-" + Guid.NewGuid().ToString("N")[..6];
        // A fresh slug saves, and the renamed room appears in Rooms.
        var saved = await ana.Workspaces.SaveAsync(room, "Retrospective", newSlug);
        Assert.Equal(("Retrospective", newSlug), (saved.Name, saved.Slug));
        Assert.Contains(ana.Workspaces.Rooms, r => r.Id == room.Id && r.Slug == newSlug);
    }

    [Fact]
    public async Task An_instant_room_is_deleted_by_its_creator_and_not_by_another_member()
    {
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "acme");
        var room = (await ana.Workspaces.CreateInstantRoomAsync())!;

        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        await SelectAsync(ben, "acme");
        // Another member's delete is refused and shown as the forbidden text.
        var refused = await Assert.ThrowsAsync<APIError>(() => ben.Workspaces.DeleteRoomAsync(room));
        Assert.Equal(L["workspace.deleteRoom.errorForbidden"], DeleteRoomFailure.Text(refused, L));

        await ana.Workspaces.DeleteRoomAsync(room);
        // The room leaves the local list at once, and a reload confirms the server deleted it.
        Assert.DoesNotContain(ana.Workspaces.Rooms, r => r.Id == room.Id);
        await ana.Workspaces.ReloadRoomsAsync();
        Assert.DoesNotContain(ana.Workspaces.Rooms, r => r.Id == room.Id);
    }

    [Fact]
    public async Task The_sidebar_offers_the_web_pages_of_the_workspaces_plan()
    {
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "side-project");
        // The pages depend on the plan: the free workspace lists Transcripts but not Meetings, and
        // acme's plan adds Meetings and Statistics.
        var free = AppSidebar.Pages(ana.Workspaces.Selected!.Plan);
        await SelectAsync(ana, "acme");
        var pro = AppSidebar.Pages(ana.Workspaces.Selected!.Plan);

        Assert.Contains(SidebarPage.Transcripts, free);
        Assert.DoesNotContain(SidebarPage.Meetings, free);
        Assert.Contains(SidebarPage.Meetings, pro);
        Assert.Contains(SidebarPage.Statistics, pro);
        // WebWorkspacePage joins the server base URL, w/, the workspace slug and the page's path:
        // w/acme/meetings.
        Assert.Equal(new Uri(ana.Server.BaseUrl, "w/acme/meetings"),
            Core.Windows.WorkspaceView.WebWorkspacePage(ana.Workspaces.Selected.Slug, SidebarPage.Meetings.WebPage()!));
    }

    [Fact]
    public async Task The_waiting_count_follows_new_join_requests_pushed_by_the_socket()
    {
        await using var ben = await SignedInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        await SelectAsync(ben, "side-project");
        var workspaceId = ben.Workspaces.Selected!.Id;
        await AppParts.EventuallyAsync(() => ben.Presence.Status is Core.Presence.PresenceSocket.Status.Connected);
        // The count and the socket revision are taken before the new request, so the increase can
        // be measured.
        var before = (await ben.Api.JoinRequestCountAsync(workspaceId)).Waiting;
        var revision = ben.Presence.JoinRequestsRevision;

        await using var dan = await SignedInAsync("dan@taltenor.test", "dan-password-1");
        // A third account asks to join side-project by slug with a raw POST.
        await dan.Client.SendReturningData("POST", "/workspaces/by-slug/side-project/join-requests", null,
            await dan.Session.AccessTokenForRequestAsync(), null);

        // A rising revision shows the socket push arrived; the count then reads one higher.
        await AppParts.EventuallyAsync(() => ben.Presence.JoinRequestsRevision > revision);
        Assert.Equal(before + 1, (await ben.Api.JoinRequestCountAsync(workspaceId)).Waiting);
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        Assert.Equal(0, (await ana.Api.JoinRequestCountAsync(workspaceId)).Waiting); // a member can't answer: no count
    }

    [Fact]
    public async Task The_workspace_branding_image_is_fetched_from_its_url()
    {
        await using var ana = await SignedInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await SelectAsync(ana, "acme");

        // ResolveAvatarUrl makes the branding's home image URL absolute, and it points at the
        // local server.
        var url = AppEnvironment.ResolveAvatarUrl(ana.Workspaces.Selected!.Branding?.HomeImageUrl)!;
        Assert.True(url.IsLoopback);
        var bytes = await APIClient.SharedSession.GetByteArrayAsync(url);
        // A non-null result from WebPReader.Readable shows the fetched bytes are a readable WebP
        // image.
        Assert.NotNull(Core.DesignSystem.WebPReader.Readable(bytes));
    }
}
