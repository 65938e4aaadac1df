using System.Net.NetworkInformation;

namespace Pelridex.Shared.Infrastructure;

public static class Internet
{
    /// <summary>
    /// Whether any network connection is up; no outside host is asked.
    /// </summary>
    public static bool IsConnected() => NetworkInterface.GetIsNetworkAvailable();
}
