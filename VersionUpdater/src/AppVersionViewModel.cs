/*
 * Holds an app version's numbers, its file list and a tenant's status and subscription flag; Files
 * starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Pelridex.VersionUpdater
{
    public class AppVersionViewModel
    {

        public int Version { get; set; }
        public string VersionNumber { get; set; }
        public List<string> Files { get; set; } = new List<string>();

        public string TenantStatus { get; set; }
        public bool IsSubscribed { get; set; }
    }
}
