using System.Diagnostics;
using System.Security.Principal;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

namespace Pelridex.Shared.Infrastructure;

/// <summary>
/// Device and process values shared by the whole program, loaded from the settings by Config.Load.
/// </summary>
public static class GlobalData
{
    public static string BU { get; set; }
    public static Guid Tid { get; set; }
    public static int Pid { get; set; }
    public static Guid Eid { get; set; }
    public static string Mid { get; set; }
    public static string hp { get; set; }
    public static string Adp { get; set; }
    public static string PelridexProcessName { get; set; }
    public static bool EnableTroubleshoot { get; set; }

    public static readonly Guid InstanceId = Guid.NewGuid();

    /// <summary>
    /// The user name as the session query gives it, and the user's id as text (the SID on Windows,
    /// the uid elsewhere).
    /// </summary>
    public static readonly (string UserName, Lazy<string> UserId) CurrentUser = (
        ProcessInfoProvider.GetUsername(Process.GetCurrentProcess().SessionId, false),
        new Lazy<string>(() => OperatingSystem.IsWindows()
            ? WindowsIdentity.GetCurrent().User?.Value
            : File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t', StringSplitOptions.RemoveEmptyEntries)[1]));

    public static AssetSubscriptionEntity DeviceSubscription { get; set; } = new();
}
