/*
 * Builds the main window's modals and embedded screens from the shared MainWindowModels. Each
 * surface is built only when the store or API client it needs is present; otherwise the caller
 * gets null. Most public entry points start with a null slot and pass it by ref to a private Build
 * method, which may leave it unassigned, then return whatever the slot holds. Creation and join
 * callbacks call helper routines with the store or API captured at build time. Scheduled-meeting
 * surfaces share one cached meetings model per workspace, so the schedule modal and the panel for
 * the same workspace use the same instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

using Windows.Foundation;
using Taltenor.Core;

namespace Taltenor.App.Windows;

/// <summary>
/// The presentation side of <see cref="MainWindow"/>: the modals it opens and
/// the screens it embeds, each built from the truths it already holds.
///
/// A hook builds its surface in a `Build` method that assigns a `ref`
/// parameter.
/// </summary>
internal static class MainWindowHooks
{
    // ---- Modals -------------------------------------------------------

    public static WebModal? CreateRoomModal(MainWindowModels models, Workspace workspace, Action close)
    {
        // The slot starts null, so when the builder returns early because no workspace store is
        // loaded, the caller gets no modal.
        WebModal? modal = null;
        BuildCreateRoomModal(models, workspace, close, ref modal);
        return modal;
    }

    private static void BuildCreateRoomModal(MainWindowModels models, Workspace workspace, Action close, ref WebModal? modal)
    {
        // The store is captured once here, so the onCreate lambda keeps using this instance even
        // if models.Workspaces changes later.
        WorkspaceStore? store = models.Workspaces;
        if (store is null) return;

        Localization localization = models.Localization;
        modal = CreateModals.CreateRoom(
            localization,
            onCreate: (name, slug) => CreateFailure.CreateRoomAsync(store, name, slug, localization),
            close: close);
    }

    public static WebModal? CreateWorkspaceModal(MainWindowModels models, Action close)
    {
        WebModal? modal = null;
        BuildCreateWorkspaceModal(models, close, ref modal);
        return modal;
    }

    private static void BuildCreateWorkspaceModal(MainWindowModels models, Action close, ref WebModal? modal)
    {
        WorkspaceStore? store = models.Workspaces;
        if (store is null) return;

        Localization localization = models.Localization;
        modal = CreateModals.CreateWorkspace(
            localization,
            onCreate: (name, slug) => CreateFailure.CreateWorkspaceAsync(store, name, slug, localization),
            close: close);
    }

    public static WebModal? JoinByLinkModal(MainWindowModels models, Workspace current, Action close)
    {
        WebModal? modal = null;
        BuildJoinByLinkModal(models, current, close, ref modal);
        return modal;
    }

    private static void BuildJoinByLinkModal(MainWindowModels models, Workspace current, Action close, ref WebModal? modal)
    {
        WorkspacesAPI? workspaces = models.Api;
        if (workspaces is null) return;

        Localization localization = models.Localization;
        // Both lookups take the API's RoomAsync method group, and each property's delegate type
        // decides which overload is bound, one by slug and one by id.
        JoinByLinkSurfaces surfaces = new()
        {
            RoomBySlug = workspaces.RoomAsync,
            RoomById = workspaces.RoomAsync,
            OpenRoom = models.Actions.OpenRoom,
            DisplayName = () => models.Session.User?.DisplayName,
            JoinInstantRoom = (code, name) =>
            {
                // The call is read when the join runs, not when the modal is built, so a call
                // started after the modal opened is still used.
                CallSession? call = models.Call;
                if (call is null)
                {
                    Taltenor.Core.App.Log.App("no meeting to join an instant room with");
                    // With no call session, the join is logged and reported as completed with true
                    // instead of being attempted.
                    return Task.FromResult(true);
                }
                return call.JoinInstantRoomAsync(code, name);
            },
        };

        modal = Taltenor.App.Windows.JoinByLinkModal.Make(
            localization,
            onOpen: route => JoinByLink.OpenAsync(route, surfaces, localization),
            close: close);
    }

    // The room settings sheet; the store paints the change back.
    public static WebModal? RoomSettingsModal(MainWindowModels models, Workspace workspace, Room room, Action close)
    {
        WebModal? modal = null;
        BuildRoomSettingsModal(models, workspace, room, close, ref modal);
        return modal;
    }

    private static void BuildRoomSettingsModal(MainWindowModels models, Workspace workspace, Room room, Action close, ref WebModal? modal)
    {
        WorkspaceStore? store = models.Workspaces;
        if (store is null) return;

        // The workspace slug is the store's currently selected workspace slug, or the slug of the
        // workspace passed in when nothing is selected.
        modal = Taltenor.App.Windows.RoomSettingsModal.Make(
            models.Localization,
            room,
            workspaceSlug: store.Selected?.Slug ?? workspace.Slug,
            workspaces: store,
            onClose: close);
    }

    public static WebModal? DeleteInstantRoomModal(MainWindowModels models, Workspace workspace, Room room, Action close)
    {
        WebModal? modal = null;
        BuildDeleteInstantRoomModal(models, workspace, room, close, ref modal);
        return modal;
    }

    // The room's headcount, never less than one.
    private static void BuildDeleteInstantRoomModal(MainWindowModels models, Workspace workspace, Room room, Action close, ref WebModal? modal)
    {
        // Occupants come from the presence store when there is one; otherwise Headcount receives
        // null.
        int count = DeleteRoomFailure.Headcount(models.Presence?.Store.Occupants, room);
        // The count is clamped so the prompt always shows at least one person (a headcount of 0
        // becomes 1), and no earlier error is shown on first open.
        modal = DeleteInstantRoomModal(models, room, Math.Max(1, count), initialError: null, close);
    }

    /// <summary>
    /// Only the Continue decision tears the call down. Dismissal of any kind
    /// leaves the meeting standing.
    /// </summary>
    public static WebModal ConfirmLeaveCallModal(MainWindowModels models, Action confirm, Action close)
    {
        WebModal? modal = null;
        BuildConfirmLeaveCallModal(models, confirm, close, ref modal);
        // The builder always assigns the slot, so the null-forgiving return never hands back null
        // here.
        return modal!;
    }

    private static void BuildConfirmLeaveCallModal(MainWindowModels models, Action confirm, Action close, ref WebModal? modal)
    {
        modal = CreateModals.ConfirmLeaveCall(
            models.Localization,
            onCancel: close,
            onConfirm: () =>
            {
                // The modal closes before confirm runs, so whatever confirm starts begins with the
                // prompt already dismissed.
                close();
                confirm();
            });
    }

    public static WebModal? ScheduleMeetingModal(
        MainWindowModels models,
        Workspace workspace,
        ScheduledMeeting? editing,
        Room? room,
        Action close)
    {
        WebModal? modal = null;
        BuildScheduleMeetingModal(models, workspace, editing, room, close, ref modal);
        return modal;
    }

    private static void BuildScheduleMeetingModal(MainWindowModels models, Workspace workspace, ScheduledMeeting? editing, Room? room, Action close, ref WebModal? modal)
    {
        // This is null when the API client is missing, and then no modal is created.
        ScheduledMeetingsModel? meetings = MeetingsModel(models, workspace);
        if (meetings is null) return;

        modal = Taltenor.App.Windows.ScheduleMeetingModal.Make(
            models.Localization,
            meetings,
            editing,
            models.Session.User?.Id,
            close,
            null,
            null);
    }

    // ---- Screens ------------------------------------------------------

    public static FrameworkElement? ScheduledMeetingsPanel(
        MainWindowModels models,
        Workspace workspace,
        Action<WebModal> present)
    {
        FrameworkElement? element = null;
        BuildScheduledMeetingsPanel(models, workspace, present, ref element);
        return element;
    }

    private static void BuildScheduledMeetingsPanel(MainWindowModels models, Workspace workspace, Action<WebModal> present, ref FrameworkElement? view)
    {
        // This is the same cached model the schedule modal gets for this workspace, so meetings
        // saved from either are seen through one instance.
        ScheduledMeetingsModel? meetings = MeetingsModel(models, workspace);
        if (meetings is null) return;

        Localization localization = models.Localization;
        view = new ScheduledMeetingsPanel(
            meetings,
            localization,
            onNew: () => present(Taltenor.App.Windows.ScheduleMeetingModal.Make(
                localization, meetings, null, models.Session.User?.Id, null, null, null)),
            onEdit: meeting => present(Taltenor.App.Windows.ScheduleMeetingModal.Make(
                localization, meetings, meeting, models.Session.User?.Id, null, null, null)));
    }

    // ---- Report -------------------------------------------------------

    // The report form over every workspace the user has, with the selected
    // one preselected; none while the API client is not there.
    public static WebModal? ReportModal(MainWindowModels models, Action close)
    {
        WebModal? modal = null;
        BuildReportModal(models, close, ref modal);
        return modal;
    }

    private static void BuildReportModal(MainWindowModels models, Action close, ref WebModal? modal)
    {
        WorkspacesAPI? api = models.Api;
        if (api is null) return;

        WebModal created = Taltenor.App.Windows.ReportModal.Create(
            models.Workspaces?.Workspaces ?? ValueList<Workspace>.Empty,
            models.Workspaces?.Selected?.Id,
            api,
            models.Localization);
        // The close callback is attached to the modal's own close event instead of being passed to
        // the factory.
        created.CloseRequested += close;
        modal = created;
    }

    // The account's first workspace.
    public static WebModal? CreateFirstWorkspaceModal(MainWindowModels models, Action close)
    {
        // This modal is built inline rather than through a ref builder, and returns null directly
        // when no store is loaded.
        WorkspaceStore? store = models.Workspaces;
        if (store is null) return null;

        Localization localization = models.Localization;
        return CreateModals.CreateFirstWorkspace(
            localization,
            onCreate: (name, slug) => CreateFailure.CreateWorkspaceAsync(store, name, slug, localization),
            close: close);
    }

    // Deleting an instant room, with the headcount and any earlier error
    // shown in the prompt.
    public static WebModal? DeleteInstantRoomModal(
        MainWindowModels models,
        Room room,
        int occupantCount,
        string? initialError,
        Action close)
    {
        WorkspaceStore? store = models.Workspaces;
        // This returns null without a store, so the private delete builder also ends up returning
        // no modal in that case.
        if (store is null) return null;

        return Taltenor.App.Windows.DeleteInstantRoomModal.Make(
            models.Localization, room, occupantCount, initialError, store, close);
    }

    public static ScheduledMeetingsModel? MeetingsModel(MainWindowModels models, Workspace workspace)
    {
        WorkspacesAPI? workspaces = models.Api;
        // Without the API client nothing is created or cached, and every meetings surface for this
        // window yields null.
        if (workspaces is null) return null;

        // The pool is weakly keyed by the models instance, so it lives only as long as that
        // instance, and a new models object starts with an empty pool.
        Dictionary<string, ScheduledMeetingsModel> pool = MeetingsModels.GetOrCreateValue(models);
        // The pool is keyed by workspace id, so a second request for the same workspace returns
        // the cached model, and its OnChanged is not rewired here.
        if (pool.TryGetValue(workspace.Id, out ScheduledMeetingsModel? existing)) return existing;

        ScheduledMeetingsModel created = new(workspace.Id, workspaces);
        WorkspaceStore? store = models.Workspaces;
        // Each change starts a room reload without awaiting it and discards the task. If no store
        // exists when the model is first created, this method never attaches the reload hook.
        if (store is not null) created.OnChanged = () => { _ = store.ReloadRoomsAsync(); };
        pool[workspace.Id] = created;
        return created;
    }

    /// <summary>
    /// Each entry maps one MainWindowModels instance to its own dictionary from workspace id to
    /// meetings model.
    /// </summary>
    private static readonly ConditionalWeakTable<MainWindowModels, Dictionary<string, ScheduledMeetingsModel>> MeetingsModels = new();
}
