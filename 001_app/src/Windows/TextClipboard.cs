using Windows.ApplicationModel.DataTransfer;

namespace Taltenor.App.Windows;

/// <summary>
/// Puts plain text on the clipboard, reporting failure instead of throwing.
/// </summary>
static class TextClipboard
{
  public static bool TrySet(string text)
  {
    try
    {
      var package = new DataPackage();
      package.SetText(text);
      Clipboard.SetContent(package);
      // Flush keeps the text on the clipboard after the app exits.
      Clipboard.Flush();
      return true;
    }
    catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
    {
      return false;
    }
  }
}
