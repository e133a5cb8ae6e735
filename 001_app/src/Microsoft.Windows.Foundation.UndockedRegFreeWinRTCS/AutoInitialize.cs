using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// The second half of the self-contained Windows App SDK initialiser beside
    /// <see cref="NativeMethods"/>: the runtime is loaded from the app's own folder.
    /// </summary>
    internal static class AutoInitialize
    {
        /// <summary>
        /// Runs when this assembly loads, before any of its code, so the runtime is in place before
        /// the first WinUI type is touched.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            // Set before the load call, so the runtime is sought beside the app.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // A failing HRESULT throws here and stops startup.
            Marshal.ThrowExceptionForHR(NativeMethods.WindowsAppRuntime_EnsureIsLoaded());
        }
    }
}
