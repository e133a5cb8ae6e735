/*
 * Moves the app's settings JSON files, background image and log files from the older local
 * app-data folder into the current one, and returns the relative paths that actually moved. Move
 * first gathers candidate names relative to the source, then moves each one separately, and then
 * removes the source Logs folder once it is empty. I/O and permission errors never escape: a
 * failed listing yields an empty list, and a file that fails to move stays behind for a later
 * call.
 */
namespace Taltenor.Core.App;

public static class AppDataFolder
{
    public const string Name = "Taltenor Data";

    public const string LegacyName = "Taltenor";

    public static string Root { get; } = Path.Combine(LocalAppData, Name);

    public static string Legacy { get; } = Path.Combine(LocalAppData, LegacyName);

    /// <summary>
    /// The Create option makes the local app-data folder if it is missing, before Root and Legacy
    /// are combined onto it.
    /// </summary>
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    public static IReadOnlyList<string> MoveFromInstallFolder()
    {
        return Move(Legacy, Root);
    }

    public static IReadOnlyList<string> Move(string from, string to)
    {
        List<string> moved = [];
        if (!Directory.Exists(from))
        {
            return moved;
        }

        List<string> files = [];
        try
        {
            // Names are kept relative to from, so the same name resolves under both source and
            // target.
            files.AddRange(Directory.EnumerateFiles(from, "co.taltenor*.json").Select(Path.GetFileName));
            if (File.Exists(Path.Combine(from, "background.png")))
            {
                files.Add("background.png");
            }

            string logs = Path.Combine(from, "Logs");
            if (Directory.Exists(logs))
            {
                // The "Logs" prefix stays on each entry so that the target recreates the
                // subfolder.
                files.AddRange(Directory.EnumerateFiles(logs, "*.log").Select(file => Path.Combine("Logs", Path.GetFileName(file))));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return moved;
        }

        // A file the destination already holds stays where it is. Destination wins.
        foreach (string file in files)
        {
            string source = Path.Combine(from, file);
            string target = Path.Combine(to, file);
            try
            {
                if (File.Exists(target))
                {
                    continue;
                }

                // For top-level files this is the destination root itself.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(source, target);
                moved.Add(file);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The next launch tries again.
            }
        }

        try
        {
            string logs = Path.Combine(from, "Logs");
            // A non-recursive Delete fails on a non-empty folder, so the folder is left while any
            // log that failed to move is still inside.
            if (Directory.Exists(logs) && !Directory.EnumerateFileSystemEntries(logs).Any())
            {
                Directory.Delete(logs);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }

        return moved;
    }
}
