using System.Runtime.InteropServices;

namespace Taltenor.App.Windows;

internal static partial class ShellOpenDialog
{
	/// <summary>The shell's Common Item Dialog for opening files (CLSID_FileOpenDialog).</summary>
	[ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
	private class FileOpenDialogClass
	{
	}
}
