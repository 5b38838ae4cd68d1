/*
 * Gathers a snapshot of the Windows machine and its signed-in user for support display. The
 * private constructor fills cheap environment values and placeholders. Collect then overwrites
 * them from WMI through QueryFirst, from the system drive, from the network interfaces and from
 * the remote-access tool's executables and config files. Each probe swallows its own errors, so a
 * failed probe leaves its placeholder. PublicIp waits for SetPublicIp, ToSummary formats
 * everything as text, and BuildInstallationId also feeds DesktopIdentity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CentralSuporte
{
    sealed class MachineInfo
    {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        public string ComputerName { get; private set; }
        public string UserName { get; private set; }
        public string Domain { get; private set; }
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        public string SerialNumber { get; private set; }
        public string OperatingSystem { get; private set; }
        public string Processor { get; private set; }
        public string Memory { get; private set; }
        public double MemoryGb { get; private set; }
        public string LocalIps { get; private set; }
        public string PublicIp { get; private set; }
        public string AnyDeskId { get; private set; }
        public string AnyDeskStatus { get; private set; }
        public string AnyDeskPath { get; private set; }
        public double DiskTotalGb { get; private set; }
        public double DiskFreeGb { get; private set; }
        public long UptimeSeconds { get; private set; }
        public string InstallationId { get; private set; }

        /// <summary>
        /// Uptime starts from the millisecond tick counter divided by 1000; Collect replaces it
        /// with the boot-time difference when WMI supplies one.
        /// </summary>
        private MachineInfo()
        {
            ComputerName = Environment.MachineName;
            UserName = Environment.UserName;
            Domain = Environment.UserDomainName;
            Manufacturer = "Não identificado";
            Model = "Não identificado";
            SerialNumber = "Não identificado";
            OperatingSystem = Environment.OSVersion.VersionString;
            Processor = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Não identificado";
            Memory = "Não identificado";
            MemoryGb = 0;
            LocalIps = "Não identificado";
            PublicIp = "Aguardando servidor";
            AnyDeskId = "Não instalado";
            AnyDeskStatus = "NÃO INSTALADO";
            AnyDeskPath = string.Empty;
            DiskTotalGb = 0;
            DiskFreeGb = 0;
            UptimeSeconds = (long)(GetTickCount64() / 1000UL);
            InstallationId = BuildInstallationId();
        }

        /// <summary>
        /// A non-blank installationId replaces the hash computed in the constructor; null or
        /// whitespace keeps that hash.
        /// </summary>
        public static MachineInfo Collect(string installationId = null)
        {
            var info = new MachineInfo();
            if (!string.IsNullOrWhiteSpace(installationId))
            {
                info.InstallationId = installationId;
            }

            string rawUser = QueryFirst("Win32_ComputerSystem", "UserName", string.Empty);
            if (!string.IsNullOrWhiteSpace(rawUser))
            {
                int slash = rawUser.IndexOf('\\');
                if (slash > 0)
                {
                    info.Domain = rawUser.Substring(0, slash);
                    info.UserName = rawUser.Substring(slash + 1);
                }
                else
                {
                    info.UserName = rawUser;
                }
            }

            info.Manufacturer = QueryFirst("Win32_ComputerSystem", "Manufacturer", info.Manufacturer);
            info.Model = QueryFirst("Win32_ComputerSystem", "Model", info.Model);
            info.SerialNumber = QueryFirst("Win32_BIOS", "SerialNumber", info.SerialNumber);
            // Caption and version are joined with a space; when the version is missing, the
            // trailing space stays here and ToSummary trims it.
            info.OperatingSystem = QueryFirst("Win32_OperatingSystem", "Caption", info.OperatingSystem)
                + " " + QueryFirst("Win32_OperatingSystem", "Version", string.Empty);
            info.Processor = QueryFirst("Win32_Processor", "Name", info.Processor);

            long memoryBytes;
            // TotalPhysicalMemory is in bytes. Example: 8589934592 becomes "8 GB" (rounded to one
            // decimal) and MemoryGb 8 (rounded to two).
            if (long.TryParse(QueryFirst("Win32_ComputerSystem", "TotalPhysicalMemory", string.Empty), out memoryBytes))
            {
                info.Memory = Math.Round(memoryBytes / 1024d / 1024d / 1024d, 1).ToString() + " GB";
                info.MemoryGb = Math.Round(memoryBytes / 1024d / 1024d / 1024d, 2);
            }

            try
            {
                // Measures the drive that holds the Windows system folder; on any failure both
                // sizes stay 0.
                var root = Path.GetPathRoot(Environment.SystemDirectory);
                var drive = new DriveInfo(root);
                info.DiskTotalGb = Math.Round(drive.TotalSize / 1024d / 1024d / 1024d, 2);
                info.DiskFreeGb = Math.Round(drive.AvailableFreeSpace / 1024d / 1024d / 1024d, 2);
            }
            catch
            {
            }

            try
            {
                string bootTime = QueryFirst("Win32_OperatingSystem", "LastBootUpTime", string.Empty);
                if (!string.IsNullOrWhiteSpace(bootTime))
                {
                    DateTime boot = ManagementDateTimeConverter.ToDateTime(bootTime);
                    // Clamped at 0, so a boot time later than the local clock cannot give a
                    // negative uptime.
                    info.UptimeSeconds = Math.Max(0, (long)(DateTime.Now - boot).TotalSeconds);
                }
            }
            catch
            {
            }

            try
            {
                // Keeps only de-duplicated IPv4 addresses of interfaces that are up and not
                // loopback; if none are found, LocalIps keeps its placeholder.
                string[] local = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .Distinct()
                    .ToArray();
                if (local.Length > 0)
                {
                    info.LocalIps = string.Join(", ", local);
                }
            }
            catch
            {
            }

            string anydeskPath;
            info.AnyDeskId = FindAnyDeskId(out anydeskPath);
            info.AnyDeskPath = anydeskPath;
            // The status follows whether an executable was found on disk, not whether an id was
            // read.
            info.AnyDeskStatus = string.IsNullOrWhiteSpace(anydeskPath) ? "NÃO INSTALADO" : "INSTALADO";

            return info;
        }

        /// <summary>
        /// Paths of running processes are tried first, then both Program Files folders, then the
        /// roaming folder, and foundPath is set to the first one that exists. An id from the config
        /// files wins. Otherwise each existing candidate is run with --get-id until one prints a 9-
        /// or 10-digit run, and that candidate becomes foundPath.
        /// </summary>
        private static string FindAnyDeskId(out string foundPath)
        {
            foundPath = string.Empty;
            var candidates = new List<string>();
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(programFilesX86)) candidates.Add(Path.Combine(programFilesX86, "AnyDesk", "AnyDesk.exe"));
            if (!string.IsNullOrWhiteSpace(programFiles)) candidates.Add(Path.Combine(programFiles, "AnyDesk", "AnyDesk.exe"));
            if (!string.IsNullOrWhiteSpace(roaming)) candidates.Add(Path.Combine(roaming, "AnyDesk", "AnyDesk.exe"));

            try
            {
                foreach (var process in Process.GetProcessesByName("AnyDesk"))
                {
                    using (process)
                    {
                        try
                        {
                            if (process.MainModule != null && !string.IsNullOrWhiteSpace(process.MainModule.FileName))
                            {
                                // Inserting at 0 puts process paths ahead of the fixed locations;
                                // if reading MainModule throws, only that process is skipped.
                                candidates.Insert(0, process.MainModule.FileName);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            // Distinct ignores case, so a path found both through a running process and as a fixed
            // location is tried once.
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(candidate))
                {
                    foundPath = candidate;
                    break;
                }
            }

            string configured = ReadAnyDeskIdFromConfig();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }
                try
                {
                    var start = new ProcessStartInfo();
                    start.FileName = candidate;
                    start.Arguments = "--get-id";
                    start.UseShellExecute = false;
                    start.CreateNoWindow = true;
                    start.RedirectStandardOutput = true;
                    start.RedirectStandardError = true;
                    using (var process = Process.Start(start))
                    {
                        if (process == null)
                        {
                            continue;
                        }
                        // Waits at most 3500 ms; a process that hangs is killed and the next
                        // candidate is tried.
                        if (!process.WaitForExit(3500))
                        {
                            try { process.Kill(); } catch { }
                            continue;
                        }
                        string output = process.StandardOutput.ReadToEnd().Trim();
                        // The lookarounds reject runs joined to other digits, so "ID: 123456789"
                        // matches but an 11-digit run does not.
                        Match match = Regex.Match(output, @"(?<!\d)\d{9,10}(?!\d)");
                        if (match.Success)
                        {
                            foundPath = candidate;
                            return match.Value;
                        }
                    }
                }
                catch
                {
                }
            }

            return "Não identificado";
        }

        /// <summary>
        /// Checks the roaming folder before the machine-wide one and returns the first valid line.
        /// Example: "ad.anynet.id=123456789" yields "123456789"; a value that is not exactly 9 or
        /// 10 digits is skipped. Returns empty when nothing matches.
        /// </summary>
        private static string ReadAnyDeskIdFromConfig()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string[] configs = {
                Path.Combine(roaming, "AnyDesk", "system.conf"),
                Path.Combine(programData, "AnyDesk", "system.conf")
            };
            foreach (string config in configs)
            {
                if (!File.Exists(config))
                {
                    continue;
                }
                try
                {
                    foreach (string line in File.ReadAllLines(config))
                    {
                        if (line.StartsWith("ad.anynet.id=", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = line.Substring(line.IndexOf('=') + 1).Trim();
                            if (Regex.IsMatch(value, "^\\d{9,10}$"))
                            {
                                return value;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads MachineGuid through the 64-bit registry view, so a 32-bit process sees the same
        /// value as a 64-bit one, and hashes it into 64 lowercase hex characters. Without the GUID,
        /// machine name and OS version are hashed instead. On an exception the lowercase machine
        /// name is returned, which is not a hash.
        /// </summary>
        internal static string BuildInstallationId()
        {
            try
            {
                string raw = string.Empty;
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (key != null)
                    {
                        raw = Convert.ToString(key.GetValue("MachineGuid"));
                    }
                }
                if (string.IsNullOrWhiteSpace(raw))
                {
                    raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
                }
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch
            {
                return Environment.MachineName.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Blank values are ignored, so an empty reply keeps the current text.
        /// </summary>
        public void SetPublicIp(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                PublicIp = value.Trim();
            }
        }

        /// <summary>
        /// Example: 93784 seconds is 1 day, 2 h and 3 min and shows as "1d 2h"; 3900 seconds shows
        /// as "1h 5min". Minutes are dropped once a full day has passed.
        /// </summary>
        public string UptimeText()
        {
            TimeSpan uptime = TimeSpan.FromSeconds(UptimeSeconds);
            if (uptime.TotalDays >= 1)
            {
                return ((int)uptime.TotalDays) + "d " + uptime.Hours + "h";
            }
            return uptime.Hours + "h " + uptime.Minutes + "min";
        }

        /// <summary>
        /// Returns the trimmed value from the first instance whose property is non-blank; no
        /// instances, all-blank values or any WMI error give fallback.
        /// </summary>
        private static string QueryFirst(string className, string property, string fallback)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        object value = item[property];
                        if (value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value)))
                        {
                            return Convert.ToString(value).Trim();
                        }
                    }
                }
            }
            catch
            {
            }
            return fallback;
        }

        public string ToSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Computador: " + ComputerName);
            sb.AppendLine("Usuário: " + UserName);
            sb.AppendLine("Domínio/Grupo: " + Domain);
            sb.AppendLine("Fabricante: " + Manufacturer);
            sb.AppendLine("Modelo: " + Model);
            sb.AppendLine("Número de série: " + SerialNumber);
            sb.AppendLine("Sistema: " + OperatingSystem.Trim());
            sb.AppendLine("Processador: " + Processor);
            sb.AppendLine("Memória: " + Memory);
            sb.AppendLine("Disco do sistema: " + DiskFreeGb.ToString() + " GB livres de " + DiskTotalGb.ToString() + " GB");
            sb.AppendLine("Tempo ligada: " + UptimeText());
            sb.AppendLine("AnyDesk ID: " + AnyDeskId);
            sb.AppendLine("IPs locais: " + LocalIps);
            // Append rather than AppendLine, so the summary has no trailing line break.
            sb.Append("IP público: " + PublicIp);
            return sb.ToString();
        }
    }
}
