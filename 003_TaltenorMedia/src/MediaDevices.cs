using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Media.Audio;
using Taltenor.Media.Camera;
using Windows.Devices.Enumeration;

namespace Taltenor.Media;

/// <summary>
/// Device enumeration and capture sources backed by WASAPI and Windows device
/// enumeration.
/// </summary>
public sealed class MediaDevices : ICaptureDevices, IDeviceQuery, ICameraChoice
{
	readonly Action<string> _log;

	public MediaDevices(Action<string>? log = null)
	{
		// A null log becomes a no-op, so every call site can log unconditionally.
		_log = log ?? (_ => {});
		// Lazy builds the playout engine only on first use and only once per instance, with
		// DeviceLost wired before anyone receives it.
		_playout = new(() =>
		{
			var playout = new WasapiPlayout(_log);
			// DeviceLost is read when the loss happens, so handlers added after this point still
			// hear it.
			playout.DeviceLost += id => DeviceLost?.Invoke(DeviceKind.Speaker, id);
			return playout;
		});
	} // ctor

	/// <summary>
	/// The shared playout engine — one process-wide output graph, created on
	/// first use and switched between devices rather than recreated.
	/// </summary>
	public WasapiPlayout Speaker => _playout.Value;
	readonly Lazy<WasapiPlayout> _playout;

	/// <summary>
	/// Carried out of the audio layer. Audio does not recover on its own
	/// (WASAPI never if the system keeps no default, which is common);
	/// the consumer must also be able to tell broken from idle.
	/// </summary>
	public event Action<DeviceKind, string?>? DeviceLost;

	public IReadOnlyList<AudioDevice> InputDevices () => [.. AudioEndpoints.Shared.Inputs().Select(
		endpoint => new AudioDevice(endpoint.Id, endpoint.Name, endpoint.IsDefault))];

	public IReadOnlyList<AudioDevice> OutputDevices () => [.. AudioEndpoints.Shared.Outputs().Select(
		endpoint => new AudioDevice(endpoint.Id, endpoint.Name, endpoint.IsDefault))];

	/// <summary>
	/// Opens the microphone and registers it, so <c>RemoveDevice</c> (later) can
	/// stop it.
	/// </summary>
	public IAudioCaptureSource OpenMicrophone (AudioDevice device)
	{
		// A null device is accepted and passes a null id.
		var microphone = new WasapiMicrophone(device?.DeviceId, _log);
		microphone.DeviceLost += id => DeviceLost?.Invoke(DeviceKind.Microphone, id);
		// Readers of OpenedMicrophones take the list itself as the lock, as here, because opens
		// can come from several threads.
		lock (OpenedMicrophones) OpenedMicrophones.Add(microphone);
		return microphone;
	} // OpenMicrophone

	/// <summary>The camera last opened, for Core's call session; null is the default camera.</summary>
	public string? CameraDeviceId { get; private set; }

	/// <summary>
	/// Opens the camera and registers it. The DLL does not open cameras itself, so
	/// the consumer calls this with the options it got from
	/// <c>requestAddDeviceOptions</c> and hands the result back with
	/// <c>DidAddDevice</c>.
	/// </summary>
	public IVideoCaptureSource OpenCamera (CameraCaptureOptions options)
	{
		// Recorded before construction, so even when CameraCapture throws, this names the camera
		// last asked for.
		CameraDeviceId = options.DeviceId;
		var camera = new CameraCapture(options, _log);
		// A null id from the camera is reported as an empty string.
		camera.Lost += id => DeviceLost?.Invoke(DeviceKind.Camera, id ?? "");
		lock (OpenedCameras) OpenedCameras.Add(camera);
		return camera;
	} // OpenCamera

	public IAudioPlayout Playout (AudioDevice device)
	{
		// The single engine, routed to device — a null/unknown device resolves to
		// the default. The same instance every time, so the one audible renderer
		// is never doubled.
		var playout = Speaker;
		// Every caller gets the same engine, so switching it here reroutes playout for every
		// holder.
		playout.SwitchTo(device?.DeviceId);
		return playout;
	} // Playout

	IReadOnlyList<DeviceOption> IDeviceQuery.InputDevices () => [.. AudioEndpoints.Shared.Inputs().Select(
		endpoint => new DeviceOption(endpoint.Id, endpoint.Name, endpoint.IsDefault))];

	IReadOnlyList<DeviceOption> IDeviceQuery.OutputDevices () => [.. AudioEndpoints.Shared.Outputs().Select(
		endpoint => new DeviceOption(endpoint.Id, endpoint.Name, endpoint.IsDefault))];

	public IReadOnlyList<DeviceOption> Cameras ()
	{
		// This blocks the caller until enumeration finishes. Task.Run keeps the await's
		// continuation off the caller's synchronization context, so waiting from a UI thread
		// cannot deadlock on it.
		var devices = Task.Run(async () => await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture)).GetAwaiter().GetResult();
		// Disabled cameras are left out, and no camera is ever marked as the default.
		return [.. devices.Where(device => device.IsEnabled).Select(device => new DeviceOption(device.Id, device.Name, false))];
	} // Cameras

	//// == Camera hot-plug ===============================================

	/// <summary>
	/// Raised when a microphone, speaker or camera is plugged in or removed.
	/// Audio devices come from the audio endpoints' own change signal; cameras
	/// from a device watcher started on the first subscription. Safe to call
	/// from any thread.
	/// </summary>
	public event Action? DevicesChanged
	{
		add
		{
			// The same delegate goes to both sources. The audio subscription sits outside the
			// camera lock.
			AudioEndpoints.Shared.DevicesChanged += value;
			lock (_cameraLock)
			{
				_camerasChanged += value;
				// Under the lock, so two first subscribers cannot start two watchers.
				WatchCameras();
			} // lock
		} // add
		remove
		{
			// Removing the last handler leaves the watcher running.
			AudioEndpoints.Shared.DevicesChanged -= value;
			lock (_cameraLock)
				_camerasChanged -= value;
		} // remove
	} // DevicesChanged

	Action? _camerasChanged;
	DeviceWatcher? _cameraWatcher;
	/// <summary>
	/// Written on the watcher's thread and read on whichever thread raises a change.
	/// </summary>
	volatile bool _camerasEnumerated;

	void WatchCameras ()
	{
		if (_cameraWatcher != null) return;
		try
		{
			var watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
			watcher.Added += (_, _) => CamerasChanged("a camera was added");
			watcher.Removed += (_, _) => CamerasChanged("a camera was removed");
			// Updated fires for trivia too; only the interface being enabled or
			// disabled counts.
			watcher.Updated += (_, update) =>
			{
				if (update.Properties.ContainsKey(InterfaceEnabledKey))
					CamerasChanged("a camera was enabled or disabled");
			}; // Updated
			// Until this has fired once, every device in the system would count
			// as newly added: a watcher cannot tell what it is reporting from
			// what is arriving now.
			watcher.EnumerationCompleted += (_, _) => _camerasEnumerated = true;
			watcher.Stopped += (_, _) => _log("camera: the device watcher stopped");
			watcher.Start();
			// Stored only after Start succeeds. A failed start leaves this null, so the next
			// subscription tries again.
			_cameraWatcher = watcher;
			_log("camera: watching for cameras plugged in and out");
		} // try
		catch (Exception ex)
		{
			_log($"camera: the device watcher failed to start ({ex.GetType().Name} 0x{ex.HResult:X8})");
		} // catch
	} // WatchCameras

	void CamerasChanged (string what)
	{
		if (!_camerasEnumerated) return;
		_log("camera: " + what);
		Action? changed;
		// Delegates are immutable, so the copy is a stable snapshot, and handlers run without the
		// lock held.
		lock (_cameraLock) changed = _camerasChanged;
		changed?.Invoke();
	} // CamerasChanged

	/// <summary>
	/// Guards the change handlers and the watcher.
	/// </summary>
	readonly Lock _cameraLock = new();

	/// <summary>
	/// <see cref="DeviceWatcher"/>'s wire name for an interface's enabled state.
	/// </summary>
	const string InterfaceEnabledKey = "System.Devices.InterfaceEnabled";

	/// <summary>
	/// The cameras currently opened — kept so the DLL can hand them back
	/// when it closes or before it opens another.
	/// </summary>
	public List<CameraCapture> OpenedCameras { get; } = [];

	/// <summary>
	/// Callers that touch this list lock on it, as OpenMicrophone does.
	/// </summary>
	public List<WasapiMicrophone> OpenedMicrophones { get; } = [];
} // MediaDevices
