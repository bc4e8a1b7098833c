using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Custom
{
    /// <summary>
    /// Logging, retries, process trees and small helpers shared by the kernel, the worker and the
    /// windows.
    /// </summary>
    public class AppUtil
    {
        public const string caution = "CAUTION";
        public const string information = "INFORMATION";

        static AppUtil appUtil = new AppUtil();
        public static AppUtil GetInstance() { return appUtil; }

        public static CryptographyUtil cryptographyUtil = new CryptographyUtil();

        public static string logdir = ".\\Log";

        static object logSync = new object();

        /// <summary>
        /// Writes one line in the format Server.Put builds.
        /// </summary>
        public static void Put(string level, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = null)
        {
            Put(string.Format("{0}\t{1}\t{2}({3})\t[{4,2}]\t{5}",
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), level, Path.GetFileName(filePath),
                lineNumber, Thread.CurrentThread.ManagedThreadId, message));
        }

        /// <summary>
        /// Appends an already formatted line to the day's log file under logdir.
        /// </summary>
        public static void Put(string message)
        {
            lock (logSync)
            {
                try
                {
                    Directory.CreateDirectory(logdir);
                    File.AppendAllText(Path.Combine(logdir, DateTime.Now.ToString("yyyyMMdd") + ".log"), message + Environment.NewLine);
                }
                catch
                {
                }
            }
        }

        public static string WebExceptionMessage(WebException ex)
        {
            var response = ex.Response as HttpWebResponse;
            return response == null ? string.Format("{0} {1}", ex.Status, ex.Message)
                : string.Format("{0} {1} {2} {3}", ex.Status, (int)response.StatusCode, response.ResponseUri, ex.Message);
        }

        /// <summary>
        /// The PowerShell script SelfUpdate runs: #1# holds its variables ($GUID, $pipeName,
        /// $updateLog), #2# the program to replace and #3# whether to start it again. It reads the
        /// zip's length and bytes from the pipe, waits for the program to exit, unpacks the zip over
        /// the program's folder and answers with the length and text of its log.
        /// </summary>
        public string GetUpdateScript()
        {
            return string.Join("\r\n", new string[] {
                "#1#",
                "$exe = \"#2#\"",
                "$restart = #3#",
                "$pipe = New-Object System.IO.Pipes.NamedPipeClientStream(\".\", $pipeName.Trim(\"{}\"), [System.IO.Pipes.PipeDirection]::InOut)",
                "$pipe.Connect(10000)",
                "$head = New-Object byte[] 4",
                "$n = 0; while ($n -lt 4) { $n += $pipe.Read($head, $n, 4 - $n) }",
                "$length = [BitConverter]::ToInt32($head, 0)",
                "$zip = New-Object byte[] $length",
                "$n = 0; while ($n -lt $length) { $m = $pipe.Read($zip, $n, $length - $n); if ($m -eq 0) { break }; $n += $m }",
                "$zipPath = Join-Path $env:TEMP ($GUID + \".zip\")",
                "[System.IO.File]::WriteAllBytes($zipPath, $zip)",
                "$log = \"\"",
                "try {",
                "  $name = [System.IO.Path]::GetFileNameWithoutExtension($exe)",
                "  Get-Process -Name $name -ErrorAction SilentlyContinue | Where-Object { $_.Id -ne $PID } | Wait-Process -Timeout 60 -ErrorAction SilentlyContinue",
                "  Expand-Archive -Path $zipPath -DestinationPath (Get-Location) -Force",
                "  $log = \"updated \" + $length",
                "  if ($restart) { Start-Process -FilePath $exe }",
                "} catch { $log = $_.Exception.Message }",
                "Add-Content -Path $updateLog -Value $log",
                "$bytes = [System.Text.Encoding]::UTF8.GetBytes($log)",
                "$pipe.Write([BitConverter]::GetBytes([int]$bytes.Length), 0, 4)",
                "$pipe.Write($bytes, 0, $bytes.Length)",
                "$pipe.Flush()",
                "$pipe.Dispose()",
                "Remove-Item $zipPath -ErrorAction SilentlyContinue",
            });
        }

        /// <summary>
        /// The machine's UUID from WMI, or null where it cannot be read.
        /// </summary>
        public static string GetUuid()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        string uuid = mo["UUID"] as string;
                        if (Guid.TryParse(uuid, out Guid guid) && guid != Guid.Empty) return guid.ToString();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The cookie the last response of the client set, to send with later requests.
        /// </summary>
        public static string SetCookie(WebClient wc)
        {
            return wc.ResponseHeaders == null ? null : wc.ResponseHeaders[HttpResponseHeader.SetCookie];
        }

        /// <summary>
        /// Whether the program runs in a remote session or on a virtual machine: on Windows WMI's
        /// computer system names a hypervisor or reports one present, on Unix /proc/cpuinfo has
        /// the hypervisor flag.
        /// </summary>
        public static bool IsRemoteOrVirtual()
        {
            if (SystemInformation.TerminalServerSession) return true;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return File.ReadLines("/proc/cpuinfo").Any(line => line.StartsWith("flags") && line.Split().Contains("hypervisor"));
                }
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        string names = $"{mo["Manufacturer"]} {mo["Model"]}".ToLowerInvariant();
                        if (new[] { "virtual", "vmware", "kvm", "qemu", "xen", "bochs", "parallels" }.Any(names.Contains)) return true;
                        // Windows before 8 has no HypervisorPresent; the names above were read first.
                        if (mo["HypervisorPresent"] is bool present && present) return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        public static void ThrowException(Exception e)
        {
            ExceptionDispatchInfo.Capture(e).Throw();
        }

        public static void CreateDirectoryRetroactively(string path)
        {
            if (!string.IsNullOrEmpty(path)) Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Runs action up to count times, 100 ms apart, until it does not throw; the last failure
        /// propagates.
        /// </summary>
        public static void Retry(int count, Action action)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch
                {
                    if (count <= i) throw;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A process and its descendants as the operating system reports them.
        /// </summary>
        public class ProcTree
        {
            public int id;
            public List<ProcTree> children = new List<ProcTree>();

            /// <summary>
            /// Kills the descendants, lowest process ID first, then the root itself when
            /// includeRoot is set, waiting interval milliseconds after each kill.
            /// </summary>
            public void KillProcesses(bool includeRoot, int interval)
            {
                var ids = new List<int>();
                Collect(ids);
                ids.Remove(id);
                ids.Sort();
                if (includeRoot) ids.Add(id);
                foreach (var pid in ids)
                {
                    try
                    {
                        Process.GetProcessById(pid).Kill();
                    }
                    catch
                    {
                    }
                    if (0 < interval) Thread.Sleep(interval);
                }
            }

            void Collect(List<int> ids)
            {
                ids.Add(id);
                foreach (var child in children) child.Collect(ids);
            }
        }

        /// <summary>
        /// Parent process IDs by process ID: /proc on Unix, WMI on Windows.
        /// </summary>
        static Dictionary<int, int> GetParents()
        {
            var parents = new Dictionary<int, int>();
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                foreach (var dir in Directory.GetDirectories("/proc"))
                {
                    try
                    {
                        if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                        string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                        // The name in parentheses may hold spaces, so the fields are counted after it.
                        string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                        parents[pid] = int.Parse(fields[1]);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, ParentProcessId FROM Win32_Process"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        parents[(int)(uint)mo["ProcessId"]] = (int)(uint)mo["ParentProcessId"];
                    }
                }
            }
            return parents;
        }

        /// <summary>
        /// The tree below pid, or null when it cannot be read.
        /// </summary>
        public static ProcTree GetProcTree(int pid)
        {
            try
            {
                var parents = GetParents();
                var nodes = new Dictionary<int, ProcTree>();
                foreach (var p in parents.Keys) nodes[p] = new ProcTree { id = p };
                if (!nodes.ContainsKey(pid)) nodes[pid] = new ProcTree { id = pid };
                foreach (var p in parents)
                {
                    if (p.Key != pid && nodes.ContainsKey(p.Value) && p.Key != p.Value) nodes[p.Value].children.Add(nodes[p.Key]);
                }
                return nodes[pid];
            }
            catch (Exception e)
            {
                Put(caution, e.Message);
                return null;
            }
        }

        public static void KillProcesses(int pid, bool includeRoot)
        {
            var tree = GetProcTree(pid);
            if (tree != null) tree.KillProcesses(includeRoot, 0);
        }

        /// <summary>
        /// How far the NTP server's clock is ahead of the local one (SNTP, RFC 4330).
        /// </summary>
        public static TimeSpan GetLocalClockOffset(string host, int timeout)
        {
            var request = new byte[48];
            request[0] = 0x1B; // LI 0, version 3, mode 3 (client)
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = timeout;
                udp.Client.SendTimeout = timeout;
                udp.Connect(host, 123);
                DateTime t1 = DateTime.UtcNow;
                udp.Send(request, request.Length);
                IPEndPoint remote = null;
                byte[] reply = udp.Receive(ref remote);
                DateTime t4 = DateTime.UtcNow;
                if (reply.Length < 48) throw new InvalidDataException("short NTP reply");
                DateTime t2 = NtpTime(reply, 32), t3 = NtpTime(reply, 40);
                return TimeSpan.FromTicks(((t2 - t1) + (t3 - t4)).Ticks / 2);
            }
        }

        static DateTime NtpTime(byte[] data, int offset)
        {
            ulong seconds = (ulong)data[offset] << 24 | (ulong)data[offset + 1] << 16 | (ulong)data[offset + 2] << 8 | data[offset + 3];
            ulong fraction = (ulong)data[offset + 4] << 24 | (ulong)data[offset + 5] << 16 | (ulong)data[offset + 6] << 8 | data[offset + 7];
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }

        /// <summary>
        /// Sleeps until the clock next reads msec milliseconds into a minute.
        /// </summary>
        public static void WaitNextMinuteSS(int msec)
        {
            DateTime now = DateTime.Now;
            DateTime target = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMilliseconds(msec);
            while (target <= now) target = target.AddMinutes(1);
            Thread.Sleep(target - now);
        }

        /// <summary>
        /// Writes content into a hidden file named "BDID name" under logdir and returns its path, or
        /// null when it cannot be written. overwrite false appends to an existing file.
        /// </summary>
        public static string SaveHiddenLog(string bdid, string name, string content, bool overwrite)
        {
            if (content == null) return null;
            try
            {
                Directory.CreateDirectory(logdir);
                string path = Path.Combine(logdir, bdid + " " + name);
                if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                if (overwrite) File.WriteAllText(path, content); else File.AppendAllText(path, content);
                File.SetAttributes(path, FileAttributes.Hidden);
                return path;
            }
            catch (Exception e)
            {
                Put(caution, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the log files of the days before today to "BDID yyyyMMdd.ApplyCode", the name
        /// BrivoNia.UploadLog picks up, and removes the originals.
        /// </summary>
        public static void BackupLog(string bdid)
        {
            if (!Directory.Exists(logdir)) return;
            string today = DateTime.Now.ToString("yyyyMMdd");
            lock (logSync)
            {
                foreach (var path in Directory.GetFiles(logdir, "*.log"))
                {
                    string day = Path.GetFileNameWithoutExtension(path);
                    if (day.Length != 8 || !day.All(char.IsDigit) || string.CompareOrdinal(day, today) >= 0) continue;
                    try
                    {
                        File.Copy(path, Path.Combine(logdir, bdid + " " + day + "." + Program.ApplyCode), true);
                        File.Delete(path);
                    }
                    catch (Exception e)
                    {
                        Put(caution, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one column a pair: a text column for a null value, a button column for "Button".
        /// </summary>
        public static void AddColumns(DataGridView grid, params KeyValuePair<string, object>[] columns)
        {
            foreach (var column in columns)
            {
                DataGridViewColumn col = (column.Value as string) == "Button" ? new DataGridViewButtonColumn() : new DataGridViewTextBoxColumn();
                col.Name = column.Key;
                // The keys start with "_"; the header is the key without it.
                col.HeaderText = column.Key.TrimStart('_');
                grid.Columns.Add(col);
            }
        }

        /// <summary>
        /// Sizes every visible column to its cells; with fill set, the named column then takes the
        /// width the others leave.
        /// </summary>
        public static void AutoResizeColumns(DataGridView grid, string name, bool fill)
        {
            grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            if (!fill) return;
            int others = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && c.Name != name).Sum(c => c.Width);
            int rest = grid.ClientSize.Width - grid.RowHeadersWidth * (grid.RowHeadersVisible ? 1 : 0) - others - SystemInformation.VerticalScrollBarWidth;
            if (grid.Columns[name].Width < rest) grid.Columns[name].Width = rest;
        }
    }

    public static class AppUtilExtensions
    {
        public static void Put(this string level, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = null)
        {
            AppUtil.Put(level, message, lineNumber, filePath);
        }

        public static string Stringify(this object obj)
        {
            return JSON.Stringify(obj, null);
        }
    }
}
