namespace Pelridex.Shared.Infrastructure;

/// <summary>
/// Where this program keeps its data and how it runs, loaded from the settings by Config.Load.
/// </summary>
public static class ProcessInfo
{
    /// <summary>
    /// Folders, joined to ShortName with no separator, so they end with one.
    /// </summary>
    public static string PrimaryDataPath { get; set; }
    public static string SecondaryDataPath { get; set; }
    public static string ShortName { get; set; }
    public static string ConfigFileName { get; set; }
    public static bool IsEnabled { get; set; }
    public static bool IsOverridden { get; set; }
}
