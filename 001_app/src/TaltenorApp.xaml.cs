using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Taltenor.App;

/// <summary>
/// The WinUI <see cref="Application"/> the bootstrapper builds and starts.
/// Everything that outlives a single page belongs to <see cref="AppDelegate"/>;
/// this class hands control to it once launching has finished and logs
/// whatever exceptions escape.
/// </summary>
public partial class TaltenorApp : Application
{
    private readonly AppDelegate _delegate = new();

    public TaltenorApp()
    {
        InitializeComponent();

        // Closing the last window does not end the dispatcher; shutdown must be requested
        // explicitly.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;

        UnhandledException += (_, args) =>
            Core.App.Log.Fatal(Core.App.Log.Category.App,
                $"unhandled on the UI thread: {Describe(args.Exception)}");

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Core.App.Log.Fatal(Core.App.Log.Category.App,
                $"unhandled{(args.IsTerminating ? ", ending" : "")}: {Describe(args.ExceptionObject as Exception)}");

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Core.App.Log.App($"unobserved task failure: {Describe(args.Exception)}");
            args.SetObserved();
        };
    }

    private static string Describe(Exception? error) =>
        error is not null ? Core.App.Log.Describe(error) : "not an exception";

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Yielding lets OnLaunched return to the framework first; because the method is async
        // void, anything DidFinishLaunching throws reaches the UnhandledException handler.
        await Task.Yield();
        _delegate.DidFinishLaunching();
    }
}
