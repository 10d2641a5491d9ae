/*
 * Builds each per-user path from one ObneTix folder under the local application data directory, so
 * the crash log, settings, token and updates folder sit side by side.
 */
namespace ObneTix.App.Services;

/// <summary>Where the app keeps its files for the current user.</summary>
public static class AppPaths
{
    public static string LocalData { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObneTix");

    public static string CrashLog => Path.Combine(LocalData, "crash.log");
    public static string Settings => Path.Combine(LocalData, "settings.json");
    public static string Token => Path.Combine(LocalData, "token");
    public static string Updates => Path.Combine(LocalData, "updates");
}
