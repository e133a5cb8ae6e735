/*
 * Nested types and helpers for the call session: a closed hierarchy of connection states, an
 * adapter that exposes the audio manager's devices as device options, and a bridge that turns room
 * callbacks into session updates. Each callback is passed to the session through Hop before any
 * session method runs. The remaining methods apply the join-time microphone and camera choice and
 * record whether the Google picker can be offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Taltenor.Core.Diagnostics;
using Taltenor.Core.Devices;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Presence;
using Taltenor.Core.Settings;
using System.Text.Json.Nodes;

namespace Taltenor.Core.CallKitCore;

public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    public abstract partial record State
    {
        /// <summary>
        /// Shared instances for the states that carry no data. Because records compare by value,
        /// any new Idle() still equals IdleValue.
        /// </summary>
        public static readonly State IdleValue = new Idle();
        public static readonly State ConnectingValue = new Connecting();
        public static readonly State ConnectedValue = new Connected();
        public static readonly State ReconnectingValue = new Reconnecting();
        public sealed record Idle : State;
        public sealed record Connecting : State;
        public sealed record Connected : State;
        public sealed record Reconnecting : State;
        /// <summary>
        /// Knocking and Failed carry data, so they have no shared instance and are created per use.
        /// </summary>
        public sealed record Knocking(string RoomId, KnockAnswer Answer) : State;
        public sealed record Failed(CallEndReason Reason) : State;
    }

    private sealed class AudioManagerDeviceQuery : IDeviceQuery
    {
        private readonly IAudioManager _audio;
        public AudioManagerDeviceQuery(IAudioManager audio) => _audio = audio;
        /// <summary>
        /// Each call builds a fresh list that keeps only the device id, name and default flag.
        /// </summary>
        public IReadOnlyList<DeviceOption> InputDevices() => _audio.InputDevices.Select(device => new DeviceOption(device.DeviceId, device.Name, device.IsDefault)).ToList();
        public IReadOnlyList<DeviceOption> OutputDevices() => _audio.OutputDevices.Select(device => new DeviceOption(device.DeviceId, device.Name, device.IsDefault)).ToList();
        /// <summary>
        /// This query never reports cameras, whatever hardware exists.
        /// </summary>
        public IReadOnlyList<DeviceOption> Cameras() => Array.Empty<DeviceOption>();
        /// <summary>
        /// Handlers are accepted and discarded, so subscribers are never notified of device
        /// changes.
        /// </summary>
        public event Action? DevicesChanged { add { } remove { } }
    }

    private sealed class RoomDelegateBridge : IRoomDelegate
    {
        private readonly CallSession _session;
        public RoomDelegateBridge(CallSession session) => _session = session;
        public void DidUpdateConnectionState(ConnectionState connectionState) => _session.Hop(() => _session.ApplyConnectionState(connectionState));
        public void DidDisconnect(LiveKitDisconnect? error) => _session.Hop(() => _session.ApplyDisconnectError(error));
        /// <summary>
        /// The sender identity is read now, outside the deferred work. A null participant gives a
        /// null sender.
        /// </summary>
        public void DidReceiveData(IRemoteParticipant? participant, byte[] data, string topic) { var sender = participant?.Identity; _session.Hop(() => _session.Receive(data, topic, sender)); }
        public void DidUpdateMetadata(string metadata) => _session.Hop(() => _session.ApplyMetadata(metadata));
        public void ParticipantDidUpdateMetadata(IParticipant participant) => Refresh();
        public void ParticipantDidUpdateAttributes(IParticipant participant) => Refresh();
        public void ParticipantDidConnect(IRemoteParticipant participant) => Refresh();
        public void ParticipantDidUpdateState(IParticipant participant, ParticipantState state)
        {
            // Only remote participants reach ParticipantBecameActiveAsync. The local participant's
            // state changes are ignored.
            if (participant.IsLocal) return;
            var identity = participant.Identity;
            // The identity is captured before hopping. The async handler is wrapped in Run because
            // Hop takes a plain action.
            _session.Hop(() => Run(() => _session.ParticipantBecameActiveAsync(identity, state)));
        }
        public void ParticipantDidDisconnect(IRemoteParticipant participant) => Refresh();
        public void DidUpdateSpeakingParticipants(IReadOnlyList<IParticipant> speakers) => Refresh();
        public void ParticipantDidUpdateConnectionQuality(IParticipant participant, ConnectionQuality quality) => Refresh();
        public void ParticipantDidPublishTrack(IParticipant participant, ITrackPublication publication) => Refresh();
        public void ParticipantDidUnpublishTrack(IParticipant participant, ITrackPublication publication) => Refresh();
        public void ParticipantDidSubscribeTrack(IRemoteParticipant participant, IRemoteTrackPublication publication)
        {
            var identity = participant.Identity;
            // The saved volume for this identity is applied before the refresh, so the refreshed
            // view already reflects it.
            _session.Hop(() => { _session.ApplyStoredVolume(identity); _session.Refresh(); });
        }
        public void ParticipantDidUpdateIsMuted(IParticipant participant, ITrackPublication publication, bool isMuted) => Refresh();
        private void Refresh() => _session.Hop(_session.Refresh);
    }

    /// <summary>The capture layer's camera choice; the app hands in Taltenor.Media's devices.</summary>
    public ICameraChoice MediaDevices { get; set; } = DefaultCameraChoice.Instance;

    /// <summary>
    /// The microphone is set first in both branches. Camera capture options are only built when the
    /// camera is wanted.
    /// </summary>
    private async Task EnableCameraWithEffectsAsync((bool MicrophoneEnabled, bool CameraEnabled) joinWith)
    {
        if (!joinWith.CameraEnabled)
        {
            await _room.LocalParticipant.SetMicrophoneAsync(joinWith.MicrophoneEnabled);
            return;
        }
        var cameraOptions = DeviceStore.CameraCaptureOptions(MediaDevices.CameraDeviceId);
        await _room.LocalParticipant.SetMicrophoneAsync(joinWith.MicrophoneEnabled);
        await SetCameraWithEffectsAsync(joinWith.CameraEnabled, cameraOptions);
    }

    /// <summary>
    /// Any exception from the status lookup is caught and leaves status null.
    /// </summary>
    private async Task CheckGooglePickerAvailabilityAsync()
    {
        GoogleStatus? status = null;
        try { status = await IntegrationsAPI.GoogleStatusAsync(Api); }
        catch (Exception) { }
        // A null status or a missing picker flag gives false, so the picker is offered only on an
        // explicit true.
        GooglePickerAvailable = status?.PickerAvailable ?? false;
    }
}
