using Microsoft.Extensions.Configuration;

namespace Pelridex.Shared.Infrastructure;

/// <summary>
/// Reads the program's settings: Load fills GlobalData and ProcessInfo from their sections, ReadValue reads one value.
/// </summary>
public static class Config
{
    private static IConfiguration _configuration;

    public static void Load(IConfiguration configuration)
    {
        _configuration = configuration;

        var global = configuration.GetSection(nameof(GlobalData));
        GlobalData.BU = global[nameof(GlobalData.BU)];
        GlobalData.Tid = Guid.TryParse(global[nameof(GlobalData.Tid)], out var tid) ? tid : Guid.Empty;
        GlobalData.Pid = int.TryParse(global[nameof(GlobalData.Pid)], out var pid) ? pid : 0;
        GlobalData.Eid = Guid.TryParse(global[nameof(GlobalData.Eid)], out var eid) ? eid : Guid.Empty;
        GlobalData.Mid = global[nameof(GlobalData.Mid)];
        GlobalData.hp = global[nameof(GlobalData.hp)];
        GlobalData.Adp = global[nameof(GlobalData.Adp)];
        GlobalData.PelridexProcessName = global[nameof(GlobalData.PelridexProcessName)];
        GlobalData.EnableTroubleshoot = bool.TryParse(global[nameof(GlobalData.EnableTroubleshoot)], out var troubleshoot) && troubleshoot;

        var process = configuration.GetSection(nameof(ProcessInfo));
        ProcessInfo.PrimaryDataPath = process[nameof(ProcessInfo.PrimaryDataPath)];
        ProcessInfo.SecondaryDataPath = process[nameof(ProcessInfo.SecondaryDataPath)];
        ProcessInfo.ShortName = process[nameof(ProcessInfo.ShortName)];
        ProcessInfo.ConfigFileName = process[nameof(ProcessInfo.ConfigFileName)];
        ProcessInfo.IsEnabled = bool.TryParse(process[nameof(ProcessInfo.IsEnabled)], out var enabled) && enabled;
        ProcessInfo.IsOverridden = bool.TryParse(process[nameof(ProcessInfo.IsOverridden)], out var overridden) && overridden;
    }

    /// <summary>
    /// The value of a top-level setting, or null when it is not set.
    /// </summary>
    public static string ReadValue(string key) => _configuration?[key];
}

public static class Settings
{
    /// <summary>
    /// Base address of the log server, ending with "/".
    /// </summary>
    public static string API_URI => Config.ReadValue(nameof(API_URI));
}
