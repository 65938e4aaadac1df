/*
 * Resolves host identity from process environment variables and caches each value in a static
 * field after the first successful read.
 */
using System;

namespace Meltelix.Core.Infrastructure
{
    public static class ApplicationEnvironment
    {
        private static string _hostName;
        private static string _hostUniqueId;
        public static string HostName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_hostName)) return _hostName;


                // HTTP_HOST wins when set; otherwise the machine name is used, so HostName is
                // never null.
                _hostName = Environment.GetEnvironmentVariable("HTTP_HOST") ?? Environment.MachineName;
                

                return _hostName;
            }
        }
        public static string HostUniqueId
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_hostUniqueId)) return _hostUniqueId;

                // When WEBSITE_INSTANCE_ID is unset, the field stays null, so each read queries
                // the environment again and returns null.
                _hostUniqueId = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");
                
                return _hostUniqueId;
            }
        }
    }
}
