namespace Taltenor.Core.App;

using Kind = AppLaunch.Kind;

public static class AppLaunch
{
    public enum Kind
    {
        Launch,
        Protocol,
        AppNotification,
        Other
    }

    /// <summary>
    /// The app-URL argument inside a launch arguments string, if there is one,
    /// with the quotes around it trimmed.
    /// </summary>
    public static string? LinkIn(string? arguments)
    {
        if (arguments is null)
        {
            return null;
        }

        return arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim('"'))
            .FirstOrDefault(part => part.Contains("://", StringComparison.Ordinal));
    }

    /// <summary>
    /// A link argument means the launch is handled as a link, so no window opens here.
    /// </summary>
    public static bool OpensWindowAtLaunch(Kind kind, string? arguments)
    {
        return kind == Kind.Launch && LinkIn(arguments) is null;
    }
}
