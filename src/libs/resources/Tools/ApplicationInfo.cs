/*
 * Holds one watched application's settings and crash record as stored in the JSON file; CrashCount
 * and LastCrash are the only fields written back.
 */
using System;

namespace CrashWatchManager.libs.resources.Tools
{
    public class ApplicationInfo
    {
        public int ProcessPID { get; set; }
        public int CrashCount { get; set; }
        public DateTime LastCrash { get; set; }
        public bool CheckforCrash { get; set; }
        public bool CheckforHang { get; set; }
        public bool AutoRestart { get; set; }
        public int CheckInterval { get; set; }
        public bool IsPActive { get; set; }
    }

}
