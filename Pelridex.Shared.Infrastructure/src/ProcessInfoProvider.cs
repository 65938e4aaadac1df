using System;
using System.Runtime.InteropServices;

namespace Pelridex.Shared.Infrastructure;

public class ProcessInfoProvider
{
    enum SessionInfoClass
    {
        UserName = 5,
        DomainName = 7,
    }

    [DllImport("Wtsapi32.dll")]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, SessionInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);
    [DllImport("Wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pointer);

    public static string GetUsername(int sessionId, bool prependDomain = true)
    {
        // This default is returned when the query fails or the session has no user name.
        var username = "SYSTEM"; // default will be SYSTEM
        // IntPtr.Zero selects the local server. strLen counts bytes including the terminating
        // null, so a value of 1 means an empty string.
        var sessionInfo = WTSQuerySessionInformation(IntPtr.Zero, sessionId, SessionInfoClass.UserName, out var buffer, out var strLen);
        if (sessionInfo && strLen > 1)
        {
            username = Marshal.PtrToStringAnsi(buffer);
            WTSFreeMemory(buffer);
            if (prependDomain)
            {
                if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, SessionInfoClass.DomainName, out buffer, out strLen))
                {
                    if (strLen > 1) username = Marshal.PtrToStringAnsi(buffer) + @"\" + username;
                    WTSFreeMemory(buffer);
                }
            }
        }
        else if (sessionInfo)
        {
            // A successful query that returned an empty name still allocated a buffer, which must
            // be freed here.
            WTSFreeMemory(buffer);
        }
        return username;
    }
}
