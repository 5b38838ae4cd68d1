/*
 * Gathers a snapshot of the Windows machine and loads the client's branding and device credential
 * for a support client. It also derives stable hashed identifiers, cleans server text for
 * notifications, and applies zip-packaged updates. MachineInfo.Collect starts from
 * environment-based defaults and overwrites a field only when its WMI, drive, network or AnyDesk
 * lookup succeeds, so failures leave placeholder text instead of exceptions. ClientProfile reads
 * cliente.json beside the executable, and DeviceCredential keeps a 64-hex token in device.dat,
 * encrypted with DPAPI for the current user. StartUpdate launches a copy of the executable with
 * --apply-client-update and the arguments ApplyUpdate takes; ApplyUpdate waits for the old
 * process, extracts into a staging folder and copies files over the install directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Reflection;
using System.IO.Compression;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CentralSuporte
{
    /// <summary>
    /// Instances come only from Collect, and every setter is private, so a snapshot cannot be
    /// changed afterwards except for the public IP through SetPublicIp.
    /// </summary>
    internal sealed class MachineInfo
    {
        /// <summary>
        /// Returns milliseconds since boot as a 64-bit count, so the uptime fallback does not wrap
        /// the way the 32-bit tick count does.
        /// </summary>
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
        /// Every string property starts non-null with a Portuguese placeholder, so ToSummary can
        /// print any field even when every query in Collect fails.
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
            // Milliseconds to whole seconds, e.g. 90,061,000 ms gives 90,061 s; Collect replaces
            // this with the WMI boot time when that query works.
            UptimeSeconds = (long)(GetTickCount64() / 1000UL);
            // Computed here for every instance and replaced in Collect only when the caller passes
            // a non-blank id.
            InstallationId = BuildInstallationId();
        }

        public static MachineInfo Collect(string installationId = null)
        {
            MachineInfo info = new MachineInfo();
            if (!string.IsNullOrWhiteSpace(installationId)) info.InstallationId = installationId;
            // WMI reports the logged-on console user, which can differ from the account running
            // this process, so its value wins over the Environment defaults.
            string user = QueryFirst("Win32_ComputerSystem", "UserName", string.Empty);
            if (!string.IsNullOrWhiteSpace(user))
            {
                int slash = user.IndexOf('\\');
                if (slash > 0)
                {
                    info.Domain = user.Substring(0, slash);
                    info.UserName = user.Substring(slash + 1);
                }
                else
                {
                    info.UserName = user;
                }
            }
            info.Manufacturer = QueryFirst("Win32_ComputerSystem", "Manufacturer", info.Manufacturer);
            info.Model = QueryFirst("Win32_ComputerSystem", "Model", info.Model);
            info.SerialNumber = QueryFirst("Win32_BIOS", "SerialNumber", info.SerialNumber);
            // If the Version query fails, a trailing space remains; ToSummary trims it.
            info.OperatingSystem = QueryFirst("Win32_OperatingSystem", "Caption", info.OperatingSystem) + " " + QueryFirst("Win32_OperatingSystem", "Version", string.Empty);
            info.Processor = QueryFirst("Win32_Processor", "Name", info.Processor);

            long memoryBytes;
            // TotalPhysicalMemory is a byte count as text; 17,179,869,184 bytes gives Memory "16
            // GB" (one decimal) and MemoryGb 16 (two decimals). An unparsable value keeps both
            // defaults.
            string memory = QueryFirst("Win32_ComputerSystem", "TotalPhysicalMemory", string.Empty);
            if (long.TryParse(memory, out memoryBytes))
            {
                info.Memory = Math.Round(memoryBytes / 1024.0 / 1024.0 / 1024.0, 1) + " GB";
                info.MemoryGb = Math.Round(memoryBytes / 1024.0 / 1024.0 / 1024.0, 2);
            }

            try
            {
                // The root of the system directory, e.g. C:\ for C:\Windows\system32, selects the
                // Windows drive; any failure leaves both disk sizes at 0.
                string systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
                DriveInfo drive = new DriveInfo(systemRoot);
                info.DiskTotalGb = Math.Round(drive.TotalSize / 1024.0 / 1024.0 / 1024.0, 2);
                info.DiskFreeGb = Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 2);
            }
            catch
            {
            }

            try
            {
                // LastBootUpTime is a DMTF timestamp; it is converted to local time, and Math.Max
                // clamps a negative difference (clock set back) to 0. On failure the tick-count
                // uptime from the constructor stays.
                string bootTime = QueryFirst("Win32_OperatingSystem", "LastBootUpTime", string.Empty);
                if (!string.IsNullOrWhiteSpace(bootTime))
                {
                    DateTime boot = ManagementDateTimeConverter.ToDateTime(bootTime);
                    info.UptimeSeconds = Math.Max(0, (long)(DateTime.Now - boot).TotalSeconds);
                }
            }
            catch
            {
            }

            try
            {
                // Only IPv4 addresses of adapters that are up and not loopback are kept; Distinct
                // removes an address reported by more than one adapter, and the list is joined
                // with ", ".
                string[] ips = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .Distinct()
                    .ToArray();
                if (ips.Length > 0) info.LocalIps = string.Join(", ", ips);
            }
            catch
            {
            }

            // The status comes from the executable path, not the ID, so INSTALADO can appear
            // together with an ID of "Não identificado".
            string anyDeskPath;
            info.AnyDeskId = FindAnyDeskId(out anyDeskPath);
            info.AnyDeskPath = anyDeskPath;
            info.AnyDeskStatus = string.IsNullOrWhiteSpace(anyDeskPath) ? "NÃO INSTALADO" : "INSTALADO";
            return info;
        }

        /// <summary>
        /// Candidate paths are the program-files and roaming AppData locations, with the
        /// executables of running AnyDesk processes inserted at the front. foundPath becomes the
        /// first candidate that exists. An ID from system.conf is preferred; otherwise each
        /// existing executable is run with --get-id until one prints an ID.
        /// </summary>
        private static string FindAnyDeskId(out string foundPath)
        {
            foundPath = string.Empty;
            List<string> paths = new List<string>();
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(programFilesX86)) paths.Add(Path.Combine(programFilesX86, "AnyDesk", "AnyDesk.exe"));
            if (!string.IsNullOrWhiteSpace(programFiles)) paths.Add(Path.Combine(programFiles, "AnyDesk", "AnyDesk.exe"));
            if (!string.IsNullOrWhiteSpace(appData)) paths.Add(Path.Combine(appData, "AnyDesk", "AnyDesk.exe"));
            try
            {
                foreach (Process process in Process.GetProcessesByName("AnyDesk"))
                {
                    // Reading MainModule can throw for processes of another user or bitness; that
                    // process is skipped, and each process object is disposed either way.
                    try { if (process.MainModule != null && !string.IsNullOrWhiteSpace(process.MainModule.FileName)) paths.Insert(0, process.MainModule.FileName); } catch { } finally { process.Dispose(); }
                }
            }
            catch
            {
            }
            // Records the first existing executable even when no ID is found later, which is what
            // sets AnyDeskStatus.
            foreach (string item in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(item)) continue;
                foundPath = item;
                break;
            }

            // The config file is read before any executable is launched, so no process starts when
            // it already holds a valid ID.
            string configId = ReadAnyDeskIdFromConfig();
            if (!string.IsNullOrWhiteSpace(configId)) return configId;

            foreach (string item in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(item)) continue;
                try
                {
                    using (Process p = Process.Start(new ProcessStartInfo
                    {
                        FileName = item,
                        Arguments = "--get-id",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }))
                    {
                        if (p == null) continue;
                        // Waits up to 3.5 s; a run that has not exited is killed and the next
                        // candidate is tried.
                        if (!p.WaitForExit(3500))
                        {
                            try { p.Kill(); } catch { }
                            continue;
                        }
                        string output = p.StandardOutput.ReadToEnd().Trim();
                        // Takes a standalone run of 9 or 10 digits; the lookarounds reject longer
                        // runs, so "ID: 123456789" matches but "12345678901" does not.
                        Match match = Regex.Match(output, @"(?<!\d)\d{9,10}(?!\d)");
                        if (match.Success)
                        {
                            // The executable that produced the ID replaces the path recorded
                            // earlier.
                            foundPath = item;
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
        /// Checks the user's roaming AppData copy first, then the machine-wide one, and returns the
        /// first ad.anynet.id line whose value is exactly 9 or 10 digits. A line with another value
        /// does not stop the search, and an unreadable file is skipped.
        /// </summary>
        private static string ReadAnyDeskIdFromConfig()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string[] configs = {
                Path.Combine(appData, "AnyDesk", "system.conf"),
                Path.Combine(commonAppData, "AnyDesk", "system.conf")
            };
            foreach (string config in configs)
            {
                if (!File.Exists(config)) continue;
                try
                {
                    foreach (string line in File.ReadAllLines(config))
                    {
                        if (!line.StartsWith("ad.anynet.id=", StringComparison.OrdinalIgnoreCase)) continue;
                        // The prefix contains the '=', so the value is everything after that first
                        // '='.
                        string id = line.Substring(line.IndexOf('=') + 1).Trim();
                        if (Regex.IsMatch(id, @"^\d{9,10}$")) return id;
                    }
                }
                catch
                {
                }
            }
            // Empty means no usable ID, which makes FindAnyDeskId fall back to running the
            // executable.
            return string.Empty;
        }

        /// <summary>
        /// Hashes the registry MachineGuid with SHA-256 into 64 lowercase hex characters.
        /// Registry64 reads the 64-bit view, so a 32-bit process sees the same key instead of the
        /// redirected one.
        /// </summary>
        internal static string BuildInstallationId()
        {
            try
            {
                string machineGuid = string.Empty;
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null) machineGuid = Convert.ToString(key.GetValue("MachineGuid"));
                }
                // This fallback changes whenever the machine name or OS version string changes,
                // which changes the resulting id.
                if (string.IsNullOrWhiteSpace(machineGuid)) machineGuid = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
                using (SHA256 sha = SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid))).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch
            {
                // This path returns the plain lowercase machine name, not a 64-character hash.
                return Environment.MachineName.ToLowerInvariant();
            }
        }

        /// <summary>
        /// A blank value is ignored, so the "Aguardando servidor" placeholder stays until a real
        /// address arrives.
        /// </summary>
        public void SetPublicIp(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) PublicIp = value.Trim();
        }

        /// <summary>
        /// At a day or more it shows days and remaining hours, otherwise hours and minutes: 93,784
        /// s gives "1d 2h" and 3,900 s gives "1h 5min".
        /// </summary>
        public string UptimeText()
        {
            TimeSpan span = TimeSpan.FromSeconds(UptimeSeconds);
            if (span.TotalDays >= 1) return ((int)span.TotalDays) + "d " + span.Hours + "h";
            return span.Hours + "h " + span.Minutes + "min";
        }

        /// <summary>
        /// Builds a WQL query from the class and property and returns the first instance whose
        /// value is non-blank, trimmed. No results, blank values or any exception return the
        /// fallback. Each call opens its own searcher, so Collect runs several separate WMI
        /// queries.
        /// </summary>
        private static string QueryFirst(string className, string property, string fallback)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        object value = item[property];
                        if (value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value))) return Convert.ToString(value).Trim();
                    }
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// The last line uses Append, not AppendLine, so the summary ends without a trailing
        /// newline.
        /// </summary>
        public string ToSummary()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Computador: " + ComputerName);
            sb.AppendLine("Usuário: " + UserName);
            sb.AppendLine("Domínio/Grupo: " + Domain);
            sb.AppendLine("Fabricante: " + Manufacturer);
            sb.AppendLine("Modelo: " + Model);
            sb.AppendLine("Número de série: " + SerialNumber);
            sb.AppendLine("Sistema: " + OperatingSystem.Trim());
            sb.AppendLine("Processador: " + Processor);
            sb.AppendLine("Memória: " + Memory);
            // The double values are formatted with the current culture, so the decimal separator
            // follows the system locale.
            sb.AppendLine("Disco do sistema: " + DiskFreeGb + " GB livres de " + DiskTotalGb + " GB");
            sb.AppendLine("Tempo ligada: " + UptimeText());
            sb.AppendLine("AnyDesk ID: " + AnyDeskId);
            sb.AppendLine("IPs locais: " + LocalIps);
            sb.Append("IP público: " + PublicIp);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds branding and device credentials. Defaults come from the constructor, cliente.json
    /// overrides them in Load, and ApplyRemoteBrand can change the name, text and colours later.
    /// </summary>
    internal sealed class ClientProfile
    {
        public string Slug { get; private set; }
        public string Name { get; private set; }
        public string SupportText { get; private set; }
        public string LogoPath { get; private set; }
        public string DeviceKey { get; private set; }
        public string ClientToken { get; private set; }
        /// <summary>
        /// True when either the encrypted token or the key from cliente.json is present.
        /// </summary>
        public Boolean HasDeviceCredential { get { return !String.IsNullOrWhiteSpace(ClientToken) || !String.IsNullOrWhiteSpace(DeviceKey); } }
        public Color PrimaryColor { get; private set; }
        public Color AccentColor { get; private set; }

        private ClientProfile()
        {
            Slug = "generic";
            Name = "Central de Suporte";
            SupportText = "Atendimento de tecnologia";
            PrimaryColor = Color.FromArgb(23, 50, 77);
            AccentColor = Color.FromArgb(47, 103, 232);
            LogoPath = string.Empty;
            DeviceKey = string.Empty;
            ClientToken = string.Empty;
        }

        /// <summary>
        /// A missing cliente.json returns pure defaults with no token. If parsing fails partway,
        /// fields assigned before the exception keep their new values and the rest keep defaults.
        /// </summary>
        public static ClientProfile Load()
        {
            ClientProfile profile = new ClientProfile();
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cliente.json");
            if (!File.Exists(configPath)) return profile;

            try
            {
                string content = File.ReadAllText(configPath);
                Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(content);
                profile.Slug = GetText(data, "slug", profile.Slug);
                profile.Name = GetText(data, "nome", profile.Name);
                profile.SupportText = GetText(data, "texto_suporte", profile.SupportText);
                profile.DeviceKey = GetText(data, "chave_dispositivo", profile.DeviceKey);
                // The credential is loaded only when cliente.json exists. A credential that fails
                // to load (another user or machine, a damaged file) leaves the token empty, and
                // the colours and logo below still apply.
                try { profile.ClientToken = DeviceCredential.Load(AppDomain.CurrentDomain.BaseDirectory); } catch { }
                profile.PrimaryColor = ParseColor(GetText(data, "cor_primaria", string.Empty), profile.PrimaryColor);
                profile.AccentColor = ParseColor(GetText(data, "cor_destaque", string.Empty), profile.AccentColor);
                // The logo path is resolved against the application directory and kept only if the
                // file exists; a missing file leaves LogoPath empty.
                string logo = GetText(data, "logo", string.Empty);
                if (!string.IsNullOrWhiteSpace(logo))
                {
                    string candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logo);
                    if (File.Exists(candidate)) profile.LogoPath = candidate;
                }
            }
            catch
            {
            }
            return profile;
        }

        /// <summary>
        /// Only name, support text and colours change; slug, logo and credentials are never touched
        /// by the remote data. Missing keys or bad colours keep current values.
        /// </summary>
        public void ApplyRemoteBrand(Dictionary<string, object> brand)
        {
            if (brand == null) return;
            Name = GetText(brand, "nome", Name);
            SupportText = GetText(brand, "texto_suporte", SupportText);
            PrimaryColor = ParseColor(GetText(brand, "cor_primaria", string.Empty), PrimaryColor);
            AccentColor = ParseColor(GetText(brand, "cor_destaque", string.Empty), AccentColor);
        }

        /// <summary>
        /// ColorTranslator.FromHtml accepts "#RRGGBB" and named colours, e.g. "#2F67E8" gives (47,
        /// 103, 232), the default accent. Blank or unparsable input returns the fallback.
        /// </summary>
        public static Color ParseColor(string value, Color fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(value)) return ColorTranslator.FromHtml(value);
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// A null dictionary, missing key or null value gives the fallback; any other value goes
        /// through Convert.ToString, so numbers become text and an empty string is returned as is.
        /// </summary>
        public static string GetText(Dictionary<string, object> data, string key, string fallback)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value);
        }
    }

    /// <summary>
    /// Stores a 64-character lowercase hex token in device.dat, encrypted with DPAPI in CurrentUser
    /// scope, so only the same Windows user account can decrypt it.
    /// </summary>
    internal static class DeviceCredential
    {
        /// <summary>
        /// A new token is generated only when device.dat is missing; a file that fails to decrypt
        /// or validate throws from Load here instead of being replaced.
        /// </summary>
        internal static string LoadOrCreate(string directory)
        {
            string current = Load(directory);
            if (!String.IsNullOrEmpty(current)) return current;
            current = Generate();
            Save(directory, current);
            return current;
        }

        /// <summary>
        /// 32 bytes from the cryptographic generator become 64 lowercase hex characters, the exact
        /// format Validate requires.
        /// </summary>
        internal static string Generate()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", String.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Missing file returns empty. Decryption failure throws a CryptographicException, and
        /// decrypted content in the wrong format throws InvalidDataException from Validate.
        /// </summary>
        internal static string Load(string directory)
        {
            string path = Path.Combine(directory, "device.dat");
            if (!File.Exists(path)) return String.Empty;
            byte[] encrypted = File.ReadAllBytes(path);
            byte[] clear = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            string token = Encoding.UTF8.GetString(clear);
            Validate(token);
            return token;
        }

        /// <summary>
        /// Validation runs first so a malformed token is never written. The encrypted bytes go to a
        /// .tmp file that is then swapped in with File.Replace or File.Move, so device.dat is never
        /// left half-written.
        /// </summary>
        internal static void Save(string directory, string token)
        {
            Validate(token);
            Directory.CreateDirectory(directory);
            string finalPath = Path.Combine(directory, "device.dat");
            string temporaryPath = finalPath + ".tmp";
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporaryPath, encrypted);
            if (File.Exists(finalPath)) File.Replace(temporaryPath, finalPath, null);
            else File.Move(temporaryPath, finalPath);
        }

        internal static void Validate(string token)
        {
            // \A and \z anchor the whole string, so uppercase hex, 63 or 65 characters, or a
            // trailing newline are all rejected.
            if (token == null || !Regex.IsMatch(token, @"\A[a-f0-9]{64}\z"))
                throw new InvalidDataException("Credencial da instalação inválida.");
        }
    }

    /// <summary>
    /// Derives an id tied to both the machine and the current Windows user, so two users on one
    /// machine get different values.
    /// </summary>
    internal static class DesktopIdentity
    {
        internal static string InstallationId()
        {
            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            {
                if (user.User == null) throw new InvalidOperationException("Usuário Windows não identificado.");
                // Throws when the Windows identity has no SID instead of hashing an empty value.
                return Build(MachineInfo.BuildInstallationId(), user.User.Value);
            }
        }

        /// <summary>
        /// Hashes the fixed prefix, the machine id and the user SID joined by "|" with SHA-256 into
        /// 64 lowercase hex characters. Blank inputs throw, and changing the prefix or separator
        /// changes every id it produces.
        /// </summary>
        internal static string Build(string machineId, string userSid)
        {
            if (String.IsNullOrWhiteSpace(machineId) || String.IsNullOrWhiteSpace(userSid))
                throw new InvalidOperationException("Instalação Windows não identificada.");
            using (SHA256 sha = SHA256.Create())
            {
                String material = "SYSATRO-DESKTOP-V1|" + machineId + "|" + userSid;
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", String.Empty).ToLowerInvariant();
            }
        }
    }

    internal static class TicketNotification
    {
        /// <summary>
        /// Sanitize caps the title at 63 characters, ellipsis included.
        /// </summary>
        internal static String Title(Dictionary<string, object> parameters)
        {
            return Sanitize(ClientProfile.GetText(parameters, "titulo", "Atualização de chamado"), 63, "Atualização de chamado");
        }

        internal static String Body(Dictionary<string, object> parameters)
        {
            // "mensagem" is preferred, then "texto"; if both are missing or clean to nothing, the
            // default sentence is used.
            String raw = ClientProfile.GetText(parameters, "mensagem", ClientProfile.GetText(parameters, "texto", String.Empty));
            // Only the message part is capped at 220 characters; the fixed line added after it
            // makes the full body longer.
            return Sanitize(raw, 220, "Há uma atualização no seu chamado.") + "\nClique para abrir o portal.";
        }

        internal static String Sanitize(String value, int maximum, String fallback)
        {
            String text = value ?? String.Empty;
            if (text.Length > 4096) text = text.Substring(0, 4096);
            text = Regex.Replace(text, "<[^>]*>", String.Empty);
            text = Regex.Replace(text, @"(?i)\b(?:https?|file|javascript|data):\S+|\bwww\.\S+", String.Empty);
            StringBuilder clean = new StringBuilder();
            foreach (char current in text)
            {
                if (Char.IsWhiteSpace(current)) clean.Append(' ');
                else if (!Char.IsControl(current) && Char.GetUnicodeCategory(current) != System.Globalization.UnicodeCategory.Format) clean.Append(current);
            }
            String result = Regex.Replace(clean.ToString(), @"\s+", " ").Trim();
            if (result.Length == 0) result = fallback;
            if (result.Length > maximum)
            {
                // Keeps maximum - 1 characters plus "…", so the result is exactly maximum long; if
                // the last kept character is a high surrogate it is dropped too, so a surrogate
                // pair is never split and the result is one shorter.
                int end = maximum - 1;
                if (end > 0 && Char.IsHighSurrogate(result[end - 1])) end--;
                result = result.Substring(0, end) + "…";
            }
            return result;
        }
    }
    /// <summary>
    /// Both icons are loaded once, when the class is first used, from the same embedded resource at
    /// the system small and normal icon sizes.
    /// </summary>
    internal static class SupportIcon
    {
        private static Icon Load(Size size)
        {
            using (var stream = typeof(SupportIcon).Assembly.GetManifestResourceStream("Sysatro.SupportIcon"))
            using (var source = new Icon(stream, size))
                return (Icon)source.Clone();
        }

        internal static readonly Icon Tray = Load(SystemInformation.SmallIconSize);
        internal static readonly Icon Window = Load(SystemInformation.IconSize);
    }

    internal static class ClientUpdater
    {
        public static string CurrentVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>
        /// Copies the running executable to a helper under LocalApplicationData and starts it with
        /// the package, install directory, executable path and this process id. The install copy
        /// can then be overwritten while the helper runs from elsewhere. A helper with the same
        /// version name is overwritten.
        /// </summary>
        public static void StartUpdate(string packagePath)
        {
            string executable = Application.ExecutablePath;
            // The trailing backslash is removed so the quoted argument does not end in \" which
            // Windows argument parsing would read as an escaped quote.
            string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CentralSuporte", "Updates");
            Directory.CreateDirectory(root);
            string helper = Path.Combine(root, "SYSATRO-Atualizador-" + CurrentVersion + ".exe");
            File.Copy(executable, helper, true);
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = helper;
            info.Arguments = "--apply-client-update " + Quote(packagePath) + " " + Quote(installDir) + " " + Quote(executable) + " " + Process.GetCurrentProcess().Id;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process.Start(info);
        }

        /// <summary>
        /// Waits for the old process, extracts the package into a fresh staging folder, copies
        /// every file except the main executable and the three per-install files, then replaces the
        /// executable last. Any failure is appended to update.log. The finally block restarts the
        /// application with --background if requested, whether or not the update succeeded.
        /// </summary>
        public static void ApplyUpdate(string packagePath, string targetDirectory, string executable, int parentPid, bool restartApplication)
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CentralSuporte", "update.log");
            try
            {
                WaitForExit(parentPid);
                // The staging folder sits beside the package and gets a 32-hex GUID name, so
                // repeated updates never mix their files.
                string stage = Path.Combine(Path.GetDirectoryName(packagePath), "stage-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                ExtractSecure(packagePath, stage);
                string sourceExe = Path.Combine(stage, "CentralSuporte.exe");
                if (!File.Exists(sourceExe)) throw new InvalidDataException("O pacote não contém o aplicativo principal.");
                foreach (string source in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
                {
                    if (string.Equals(source, sourceExe, StringComparison.OrdinalIgnoreCase)) continue;
                    // Turns a staged path into one relative to the stage, e.g. stage\lib\a.dll
                    // into lib\a.dll, which is then placed under the target directory.
                    string relative = source.Substring(stage.Length).TrimStart('\\', '/');
                    // Comparing the relative path means only top-level copies of these files are
                    // skipped, so the installation keeps its own configuration, logo and encrypted
                    // credential.
                    if (string.Equals(relative, "cliente.json", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(relative, "logo.png", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(relative, "device.dat", StringComparison.OrdinalIgnoreCase)) continue;
                    string destination = Path.Combine(targetDirectory, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(source, destination, true);
                }
                // The main executable is copied to the path passed in, not to the target
                // directory, and only after every other file.
                File.Copy(sourceExe, executable, true);
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Atualização concluída." + Environment.NewLine);
            }
            catch (Exception ex)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(log));
                    File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Falha: " + ex + Environment.NewLine);
                }
                catch { }
            }
            finally
            {
                try
                {
                    if (restartApplication && File.Exists(executable))
                        Process.Start(new ProcessStartInfo { FileName = executable, Arguments = "--background", UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// Waits up to 30 s for the process; if it has already exited, GetProcessById throws and is
        /// ignored. The 800 ms pause follows in both cases.
        /// </summary>
        private static void WaitForExit(int processId)
        {
            try { using (Process p = Process.GetProcessById(processId)) p.WaitForExit(30000); }
            catch { }
            Thread.Sleep(800);
        }

        private static void ExtractSecure(string packagePath, string destinationRoot)
        {
            string root = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries; folders are created as
                    // needed for the files below them.
                    if (String.IsNullOrEmpty(entry.Name)) continue;
                    string destination = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                    // An entry such as ..\x.dll resolves outside the stage and aborts the whole
                    // update; entries extracted before it stay in the stage.
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O pacote contém um caminho inválido.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                }
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash; null becomes
        /// an empty quoted argument.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
