/*
 * Builds a numbered text report of Windows machine health, one row per line. It covers the build,
 * processors, memory, system disk, network, startup entries, pending reboot, several service
 * states and recent system log errors. Collect passes each label with a probe delegate to Add,
 * which runs the probe and appends the row, so row order follows call order. A probe that throws
 * shows "Unavailable" instead of stopping the report, and the probes share no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace PriviNo
{
    internal static class HealthReport
    {
        /// <summary>
        /// The row number comes from rows.Count + 1, so the first row is "1. " and every later row
        /// takes the next number, even when its probe failed.
        /// </summary>
        private static void Add(List<string> rows, string name, Func<string> probe)
        {
            string value;
            // Every exception type is caught here, so one failing probe cannot abort Collect.
            try { value = probe(); }
            catch (Exception) { value = "Unavailable"; }
            rows.Add((rows.Count + 1) + ". " + name + ": " + value);
        }
        private static string Service(string name)
        {
            using (var service = new ServiceController(name))
                return service.Status.ToString();
        }
        private static string Memory()
        {
            var info = new ComputerInfo();
            // Byte counts are divided by 1073741824 (2^30) to give GiB with one decimal; for
            // example, 8589934592 bytes shows as 8.0.
            return string.Format("{0:F1} / {1:F1} GiB free", info.AvailablePhysicalMemory / 1073741824.0, info.TotalPhysicalMemory / 1073741824.0);
        }
        private static string Disk()
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            // The cast to double avoids integer division, so 50 GiB free of 200 gives 0.25, which
            // P0 shows as about 25%.
            return string.Format("{0:F1} / {1:F1} GiB free ({2:P0})", drive.AvailableFreeSpace / 1073741824.0, drive.TotalSize / 1073741824.0, (double)drive.AvailableFreeSpace / drive.TotalSize);
        }
        private static string Startup()
        {
            using (var user = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            using (var machine = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return ((user == null ? 0 : user.ValueCount) + (machine == null ? 0 : machine.ValueCount)) + " entries in Run keys";
        }
        private static string Reboot()
        {
            using (var update = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            using (var servicing = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                return update != null || servicing != null ? "Pending" : "No pending update marker";
        }
        private static string Errors()
        {
            // The XPath keeps level 1 and 2 (critical and error) events from the last 86400000 ms,
            // which is 24 hours.
            var query = new EventLogQuery("System", PathType.LogName, "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]");
            query.ReverseDirection = true;
            int count = 0;
            using (var reader = new EventLogReader(query))
            {
                // Reading stops at 101 records, so a busy log is reported as "100+" without
                // scanning it all.
                while (count < 101)
                {
                    using (EventRecord record = reader.ReadEvent())
                    {
                        // A null record means the query has no more results.
                        if (record == null) break;
                        count++;
                    }
                }
            }
            return count > 100 ? "100+ in 24h" : count + " in 24h";
        }

        internal static string Collect()
        {
            var rows = new List<string>();
            Add(rows, "Windows build", () => Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "Unknown")) + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"));
            Add(rows, "CPU", () => Environment.ProcessorCount + " logical processors");
            Add(rows, "RAM", Memory);
            Add(rows, "System disk", Disk);
            Add(rows, "Active network", () => NetworkInterface.GetIsNetworkAvailable() ? "Available" : "Offline");
            Add(rows, "Startup", Startup);
            Add(rows, "Update service", () => Service("wuauserv"));
            Add(rows, "Restart after update", Reboot);
            Add(rows, "Print spooler", () => Service("Spooler"));
            Add(rows, "Windows Audio", () => Service("Audiosrv"));
            Add(rows, "DNS Client", () => Service("Dnscache"));
            Add(rows, "System errors", Errors);
            return string.Join(Environment.NewLine, rows);
        }
    }
}
