/*
 * Builds two Windows-side pieces of the call window. The first is a row with a small "only you"
 * badge and a detail message that changes with the preview state: in the not-connected case it is
 * a wrapping sentence whose link opens the integrations settings. The second part accepts file
 * drags over a root element and hands their paths to the current call session. The third opens
 * file pickers, either the WinRT single-file picker or a direct COM shell dialog for multiple
 * files, and returns paths or null. Every picker failure, cancel or missing window ends in null
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.CallKitCore.LinkPreview;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

public sealed partial class FigmaOnlyYouLine : Grid
{
	private readonly CallSession _session;

	public FigmaOnlyYouLine(PreviewState reason, DateTimeOffset? until, CallSession session, Localization l)
	{
		_session = session;
		Margin = new Thickness(0, 6, 0, 0);
		ColumnSpacing = 6;
		ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var badge = new Grid { VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(6, 1, 6, 1) };
		// The negative margin cancels the badge padding, so the capsule background covers the
		// whole badge, padding included.
		badge.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Colors.Elevated), Margin = new Thickness(-6, -1, -6, -1) });
		var label = WebSurfaces.Text(l["chat.figma.onlyYou"], MacFace.Ui, 11, Web.InkSubtle, 400, false, 0);
		label.TextTrimming = TextTrimming.None;
		badge.Children.Add(label);
		Children.Add(badge);
		FrameworkElement detail;
		if (reason == PreviewState.NotConnected)
		{
			detail = new SettingsSentence(this, l);
		}
		else
		{
			// A seat limit with no end time, and any other state besides not-connected, falls
			// through to the generic no-access text.
			var text = reason == PreviewState.SeatLimit && until is { } limit
				? FigmaSeatLimit.Text(limit, l, null)
				: l["chat.figma.noAccess"];
			FrameworkElement message = WebSurfaces.Text(text, MacFace.Ui, 12, Web.InkMuted, 400, true, 0);
			message.HorizontalAlignment = HorizontalAlignment.Left;
			detail = message;
		}
		// Both children are top-aligned, so the badge is pushed down by the gap between the second
		// values MacLine returns for sizes 12 and 11, less one, to sit level with the first line
		// of the 12-size detail.
		badge.Margin = new Thickness(0, TaltenorFont.MacLine(MacFace.Ui, 12).Item2 - TaltenorFont.MacLine(MacFace.Ui, 11).Item2 - 1, 0, 0);
		detail.VerticalAlignment = VerticalAlignment.Top;
		SetColumn(detail, 1);
		Children.Add(detail);
	}

	/// <summary>
	/// Does nothing when the session has no settings callback.
	/// </summary>
	private void OpenSettings() => _session.OnOpenSettings?.Invoke("integrations");

	private sealed partial class SettingsSentence : Grid
	{
		private readonly FigmaOnlyYouLine _owner;
		private readonly string _words;
		private readonly string _link;
		/// <summary>
		/// Shared by every sentence instance and computed once on first use.
		/// </summary>
		private static double? _spaceWidth;

		/// <summary>
		/// Each word of the text before and after the link is a separate block, so the flow panel
		/// can wrap between words. The link stays a single underlined button.
		/// </summary>
		public SettingsSentence(FigmaOnlyYouLine owner, Localization l)
		{
			_owner = owner;
			var flow = new FlowLayoutPanel { Spacing = 0 };
			Children.Add(flow);
			var (before, link, after) = FigmaOnlyYouWords.NotConnected(l);
			// Kept whole so the automation peer can read the sentence as one name.
			_words = before + link + after;
			_link = link;
			foreach (var word in FigmaOnlyYouWords.Words(before))
				flow.Children.Add(Plain(word));
			var button = new PlainButton();
			var text = WebSurfaces.Text(link, MacFace.Ui, 12, Colors.Accent, 400, false, 0);
			text.TextDecorations = global::Windows.UI.Text.TextDecorations.Underline;
			text.TextTrimming = TextTrimming.None;
			button.Content = text;
			ToolTipService.SetToolTip(button, link);
			button.Click += (_, _) => owner.OpenSettings();
			flow.Children.Add(button);
			// The link button has no trailing space of its own, so a leading space in the text
			// after it becomes a fixed-width spacer.
			if (after.StartsWith(' '))
				flow.Children.Add(new Border { Width = SpaceWidth() });
			foreach (var word in FigmaOnlyYouWords.Words(after.TrimStart(' ')))
				flow.Children.Add(Plain(word));
		}

		private static TextBlock Plain(string word)
		{
			// A trailing space is trimmed from the text and restored as a right margin of one
			// space width, so gaps between separate blocks match real spacing.
			var text = WebSurfaces.Text(word.TrimEnd(' '), MacFace.Ui, 12, Web.InkMuted, 400, false, 0);
			text.TextTrimming = TextTrimming.None;
			if (word.EndsWith(' ')) text.Margin = new Thickness(0, 0, SpaceWidth(), 0);
			return text;
		}

		private static double SpaceWidth()
		{
			if (_spaceWidth is { } cached) return cached;
			// The width of a space is the extra width that one space adds between two letters. For
			// example, if "x x" measures 14 and "xx" measures 11, a space is 3. The result is
			// clamped so it never goes negative.
			var width = Math.Max(0, TextWidth("x x") - TextWidth("xx"));
			_spaceWidth = width;
			return width;
		}

		protected override AutomationPeer OnCreateAutomationPeer() => new SentencePeer(this);

		/// <summary>
		/// Uses the same font, size and weight as the sentence words, so the measured widths match
		/// the blocks being laid out.
		/// </summary>
		internal static double TextWidth(string text)
		{
			var block = WebSurfaces.Text(text, MacFace.Ui, 12, Web.InkMuted, 400, false, 0);
			block.TextTrimming = TextTrimming.None;
			// Infinite available size with no trimming gives the natural single-line width.
			block.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
			return block.DesiredSize.Width;
		}

		private sealed partial class SentencePeer : FrameworkElementAutomationPeer, IInvokeProvider
		{
			private SettingsSentence _sentence;
			public SentencePeer(SettingsSentence owner) : base(owner) => _sentence = owner;

			protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

			protected override bool IsControlElementCore() => true;

			protected override string GetNameCore() => _sentence._words;

			/// <summary>
			/// No children are reported, so screen readers meet the sentence as one invokable
			/// element instead of a list of words and a button.
			/// </summary>
			protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();

			protected override object GetPatternCore(PatternInterface patternInterface) =>
				patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);

			/// <summary>
			/// Invoking through automation takes the same path as clicking the link.
			/// </summary>
			public void Invoke() => _sentence._owner.OpenSettings();
		}
	}
}

public static class FileDropContainerView
{
	/// <summary>
	/// The session is read through the delegate on every event, so the handlers follow whichever
	/// session is current, including none.
	/// </summary>
	public static void Install(UIElement root, Func<CallSession?> session, DropRegion fallback)
	{
		root.AllowDrop = true;
		root.DragEnter += (_, args) => Over(args, root, session(), fallback, entered: true);
		root.DragOver += (_, args) => Over(args, root, session(), fallback, entered: false);
		// Leaving the element clears the session's drop target state, as a completed drop also
		// does.
		root.DragLeave += (_, _) => { Log.Call($"drag exited {fallback}"); session()?.DropTargets.Exit(); };
		root.Drop += async (_, args) =>
		{
			var current = session();
			current?.DropTargets.Exit();
			// Drops without storage items, or with no current session, are ignored after the
			// targets are cleared.
			if (current == null || !args.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
			// The deferral keeps the drop open across the await. It is completed in the finally
			// block, even when reading the items fails.
			var deferral = args.GetDeferral();
			try
			{
				var items = await args.DataView.GetStorageItemsAsync();
				// Items without a file-system path are dropped from the list.
				var paths = items.Select(item => item.Path).Where(path => !string.IsNullOrEmpty(path)).ToList();
				// The resolved region is used only for the log line; sharing receives every
				// collected path.
				Log.Call($"drop on {DropTargetState.Resolve(Point(args, root), current.DropTargets.Regions, fallback)}: {paths.Count} file(s)");
				if (paths.Count > 0) current.ShareDropped(paths);
			}
			catch (Exception error)
			{
				Log.Call("drop failed: " + Log.Describe(error));
			}
			finally
			{
				deferral.Complete();
			}
		};
	}

	private static void Over(DragEventArgs args, UIElement root, CallSession? session, DropRegion fallback, bool entered)
	{
		var carriesFiles = args.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems);
		// Formats are logged only on entry, because DragOver fires repeatedly.
		if (entered) Log.Call($"drag entered {fallback} carriesFiles={carriesFiles} types={string.Join(",", args.DataView.AvailableFormats)}");
		if (session == null || !carriesFiles)
		{
			// Refusing the operation shows a no-drop cursor for drags that carry no files or
			// arrive when there is no session.
			args.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
			return;
		}
		args.AcceptedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
		args.DragUIOverride.IsCaptionVisible = false;
		// The point is relative to root, the same frame used when resolving the region on drop.
		session.DropTargets.Update(Point(args, root), fallback);
	}

	private static CGPoint Point(DragEventArgs args, UIElement root)
	{
		var point = args.GetPosition(root);
		return new CGPoint(point.X, point.Y);
	}
}

internal static class FilePicker
{
	/// <summary>
	/// The single "*" filter lets any file type be picked.
	/// </summary>
	public static Task<string?> PickOneAsync(UIElement owner) => PickAsync(owner, new[] { "*" });

	public static async Task<string?> PickAsync(UIElement owner, IReadOnlyList<string> extensions)
	{
		try
		{
			// An element that is not yet in a window yields no handle, so the result is null.
			if (Window(owner) is not { } handle) return null;
			var picker = new global::Windows.Storage.Pickers.FileOpenPicker
			{
				ViewMode = global::Windows.Storage.Pickers.PickerViewMode.List,
				SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
			};
			foreach (var extension in extensions)
				picker.FileTypeFilter.Add(extension == "*" ? "*" : "." + extension.TrimStart('.'));
			// A WinRT picker in a desktop app must be tied to an owner window before it is shown.
			WinRT.Interop.InitializeWithWindow.Initialize(picker, handle);
			// A cancelled picker returns no file, so the result is null.
			return (await picker.PickSingleFileAsync())?.Path;
		}
		catch (Exception error)
		{
			Log.App("file dialog failed: " + Log.Describe(error));
			return null;
		}
	}

	/// <summary>
	/// The shell dialog runs synchronously on the calling thread. The task is already complete when
	/// returned.
	/// </summary>
	public static Task<IReadOnlyList<string>?> PickManyAsync(UIElement owner, IReadOnlyList<string> extensions, string? message = null)
	{
		try
		{
			if (Window(owner) is not { } handle) return Task.FromResult<IReadOnlyList<string>?>(null);
			IReadOnlyList<string>? paths = ShellOpenDialog.Show(handle,
				new FileDialogRequest(true, extensions, message));
			return Task.FromResult(paths);
		}
		catch (Exception error)
		{
			Log.App("file dialog failed: " + Log.Describe(error));
			return Task.FromResult<IReadOnlyList<string>?>(null);
		}
	}

	/// <summary>
	/// Converts the element's window id into a native window handle. The result is null when the
	/// element has no XamlRoot.
	/// </summary>
	private static IntPtr? Window(UIElement owner) => owner.XamlRoot?.ContentIslandEnvironment is { } environment
		? global::Microsoft.UI.Win32Interop.GetWindowFromWindowId(environment.AppWindowId) : null;
}

internal static partial class ShellOpenDialog
{
	/// <summary>
	/// Sequential Unicode layout gives two wide-string pointers, which is the shape the shell
	/// expects for a filter entry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct FilterSpec
	{
		[MarshalAs(UnmanagedType.LPWStr)] public string Name;
		[MarshalAs(UnmanagedType.LPWStr)] public string Spec;
	}

	private const uint FosNoChangeDir = 0x00000008;
	private const uint FosForceFileSystem = 0x00000040;
	private const uint FosAllowMultiSelect = 0x00000200;
	private const uint FosPathMustExist = 0x00000800;
	private const uint FosFileMustExist = 0x00001000;
	private const uint SigdnFileSysPath = 0x80058000;
	private const int ErrorCancelled = unchecked((int)0x800704C7);

	public static IReadOnlyList<string>? Show(IntPtr owner, FileDialogRequest request)
	{
		IFileOpenDialog? dialog = null;
		try
		{
			dialog = (IFileOpenDialog)new FileOpenDialogClass();
			// Existing default options are read first, so the extra flags are added to them rather
			// than replacing them.
			dialog.GetOptions(out uint options);
			options |= FosNoChangeDir | FosPathMustExist | FosFileMustExist | FosForceFileSystem;
			if (request.AllowsMultipleSelection) options |= FosAllowMultiSelect;
			dialog.SetOptions(options);
			if (request.FilterPattern is { } pattern)
				dialog.SetFileTypes(1, new[] { new FilterSpec { Name = pattern, Spec = pattern } });
			if (!string.IsNullOrEmpty(request.Message)) dialog.SetTitle(request.Message!);
			// Show keeps its HRESULT (PreserveSig), so a cancel can be told apart from a real
			// failure.
			int result = dialog.Show(owner);
			if (result == ErrorCancelled) return null;
			// Any failure code other than cancel throws here and is caught below as a COM error,
			// giving null.
			Marshal.ThrowExceptionForHR(result);
			dialog.GetResults(out IShellItemArray items);
			// The result array is released even if reading paths throws.
			try { return Paths(items); }
			finally { Marshal.ReleaseComObject(items); }
		}
		catch (COMException) { return null; }
		finally { if (dialog != null) Marshal.ReleaseComObject(dialog); }
	}

	private static List<string> Paths(IShellItemArray items)
	{
		var paths = new List<string>();
		items.GetCount(out uint count);
		for (uint i = 0; i < count; i++)
		{
			items.GetItemAt(i, out IShellItem item);
			try
			{
				// Each returned name is a CoTaskMem string, which must be freed after copying.
				// Each item is released separately from the array.
				item.GetDisplayName(SigdnFileSysPath, out IntPtr name);
				// Items whose path comes back empty are skipped.
				try { if (Marshal.PtrToStringUni(name) is { Length: > 0 } path) paths.Add(path); }
				finally { Marshal.FreeCoTaskMem(name); }
			}
			finally { Marshal.ReleaseComObject(item); }
		}
		return paths;
	}

	/// <summary>
	/// COM calls these methods by slot position, so the declarations must keep this exact order,
	/// unused ones included. Removing or reordering any of them would shift every later call.
	/// </summary>
	[ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IFileOpenDialog
	{
		[PreserveSig] int Show(IntPtr parent);
		void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] filters);
		void SetFileTypeIndex(uint index);
		void GetFileTypeIndex(out uint index);
		void Advise(IntPtr events, out uint cookie);
		void Unadvise(uint cookie);
		void SetOptions(uint options);
		void GetOptions(out uint options);
		void SetDefaultFolder(IntPtr item);
		void SetFolder(IntPtr item);
		void GetFolder(out IntPtr item);
		void GetCurrentSelection(out IntPtr item);
		void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
		void GetFileName(out IntPtr name);
		void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
		void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
		void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
		void GetResult(out IntPtr item);
		void AddPlace(IntPtr item, int place);
		void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
		void Close(int result);
		void SetClientGuid(in Guid guid);
		void ClearClientData();
		void SetFilter(IntPtr filter);
		void GetResults(out IShellItemArray items);
		void GetSelectedItems(out IShellItemArray items);
	}

	/// <summary>
	/// Only GetDisplayName is called. The other declarations hold its slot position.
	/// </summary>
	[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellItem
	{
		void BindToHandler(IntPtr context, in Guid handler, in Guid iid, out IntPtr result);
		void GetParent(out IShellItem parent);
		void GetDisplayName(uint form, out IntPtr name);
		void GetAttributes(uint mask, out uint attributes);
		void Compare(IShellItem other, uint hint, out int order);
	}

	/// <summary>
	/// Only GetCount and GetItemAt are used. The earlier methods are declared to keep their slots
	/// aligned.
	/// </summary>
	[ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellItemArray
	{
		void BindToHandler(IntPtr context, in Guid handler, in Guid iid, out IntPtr result);
		void GetPropertyStore(int flags, in Guid iid, out IntPtr result);
		void GetPropertyDescriptionList(IntPtr keyType, in Guid iid, out IntPtr result);
		void GetAttributes(int flags, uint mask, out uint attributes);
		void GetCount(out uint count);
		void GetItemAt(uint index, out IShellItem item);
		void EnumItems(out IntPtr items);
	}
}
