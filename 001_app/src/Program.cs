using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Velopack;

namespace Taltenor.App;

/// <summary>
/// The WinUI bootstrapper: one running instance, to which later launches,
/// protocol links and toast clicks are redirected, then <see cref="TaltenorApp"/>.
/// </summary>
public static class Program
{
    public static long StartedAt { get; private set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // Runs first, because it can handle its own install and update launches and end the
        // process there.
        VelopackApp.Build().Run();
        StartedAt = Stopwatch.GetTimestamp();
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // The first process to claim the key keeps it. Every later launch, link or toast click
        // finds it here.
        var key = AppInstance.FindOrRegisterForKey("Taltenor");
        if (!key.IsCurrent)
        {
            // Waits for the forward to finish before this process exits; otherwise the activation
            // could be lost.
            key.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask().Wait();
            return 0;
        }

        // Runs before the UI starts, so the first read of app data sees the moved folder.
        Core.App.AppDataFolder.MoveFromInstallFolder();
        Application.Start(_ =>
        {
            // Lets awaits on the UI thread resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new TaltenorApp();
        });
        return 0;
    }
}
