using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace LANRERO.ControllerInitialization.Model.Classes
{
    /// <summary>
    /// Finds the processes that hold a file open, through the Windows Restart Manager.
    /// </summary>
    public static class LockTools
    {
        private const int ErrorMoreData = 234;
        private const int CchRmMaxAppName = 255;
        private const int CchRmMaxSvcName = 63;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        public static List<Process> FindLockers(string path)
        {
            var processes = new List<Process>();
            int result = RmStartSession(out uint handle, 0, Guid.NewGuid().ToString());
            if (result != 0)
                throw new IOException("Die Restart Manager Sitzung konnte nicht gestartet werden: " + result);
            try
            {
                string[] resources = { Path.GetFullPath(path) };
                result = RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null);
                if (result != 0)
                    throw new IOException("Die Datei konnte nicht beim Restart Manager angemeldet werden: " + result);

                uint needed;
                uint count = 0;
                uint reasons = 0;
                result = RmGetList(handle, out needed, ref count, null, ref reasons);
                if (result == ErrorMoreData)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    result = RmGetList(handle, out needed, ref count, infos, ref reasons);
                    if (result != 0)
                        throw new IOException("Die sperrenden Prozesse konnten nicht ermittelt werden: " + result);
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process has ended since the list was made.
                        }
                    }
                }
                else if (result != 0)
                    throw new IOException("Die sperrenden Prozesse konnten nicht ermittelt werden: " + result);
            }
            finally
            {
                RmEndSession(handle);
            }
            return processes;
        }
    }
}
