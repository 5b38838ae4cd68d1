/*
 * Installs the support client for one company account. Main opens EnrollmentForm. Install unpacks
 * the embedded zip into a staging folder beside the target and writes cliente.json and device.dat
 * there. It then hands the stage to InstallationSwap, which moves the old folder aside, moves the
 * stage into place and runs the step that registers startup and launches the client.
 * RegistryValueState snapshots three per-user registry values first, so a failure restores them,
 * and the stage is deleted either way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CentralSuporte;
using Microsoft.Win32;

namespace NorteRix
{
    static class Installer
    {
        private const string PayloadResource = "SysatroClientPayload";

        [STAThread]
        static void Main()
        {
            // Makes later connections through the framework's ServicePointManager in this process
            // use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new EnrollmentForm());
        }

        /// <summary>
        /// Example: clientId 7 gives a folder ending in "cliente-7" under the user's local
        /// application data; zero or negative ids throw.
        /// </summary>
        internal static string InstallationDirectory(int clientId)
        {
            if (clientId <= 0)
            {
                throw new InvalidDataException("Empresa inválida.");
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SYSATRO Tecnologia", "Central de Suporte", "cliente-" + clientId.ToString());
        }

        internal static void Install(int clientId, string company, string token)
        {
            string slug = "cliente-" + clientId.ToString();
            string directory = InstallationDirectory(clientId);
            Directory.CreateDirectory(directory);
            // The token is validated here before any extraction, so a malformed token stops the
            // install with nothing unpacked.
            DeviceCredential.Save(directory, token);

            string activeExe = Path.Combine(directory, "CentralSuporte.exe");
            if (File.Exists(activeExe))
            {
                try
                {
                    // Opening the executable exclusively fails with IOException while the client
                    // is running, which becomes the message asking the user to close it.
                    using (File.Open(activeExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    throw new InstallationInUseException();
                }
            }

            // A unique suffix beside the target gives the shared parent folder that
            // InstallationSwap.Commit requires.
            string stage = directory + ".stage-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(stage);
            // Snapshots are taken before anything writes to the registry, so Restore returns each
            // value to its state before the install.
            var runState = new RegistryValueState("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "CentralSuporte_" + slug);
            var installedState = new RegistryValueState(@"Software\SYSATRO Tecnologia\CentralSuporte", "Instalado");
            var profileState = new RegistryValueState(@"Software\SYSATRO Tecnologia\CentralSuporte", "Perfil");
            try
            {
                ExtractPayload(stage);
                // The payload must hold exactly one top-level .exe; its file name is reused after
                // the swap.
                string executableName = Path.GetFileName(FindApplication(stage));
                File.WriteAllText(Path.Combine(stage, "cliente.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "slug", slug },
                    { "nome", company },
                    { "texto_suporte", "Atendimento de tecnologia" }
                }), Encoding.UTF8);
                // Saved again in the stage because the stage replaces the whole installation
                // folder.
                DeviceCredential.Save(stage, token);
                // Runs only after the stage has become the installation folder, so the Run entry
                // and the launch point at the final path. If it throws, Commit moves the folders
                // back and the catch below restores the registry.
                InstallationSwap.Commit(stage, directory, delegate
                {
                    string executable = Path.Combine(directory, executableName);
                    RegisterStartup(slug, executable);
                    MarkInstalled(slug);
                    var start = new ProcessStartInfo();
                    start.FileName = executable;
                    start.UseShellExecute = true;
                    using (Process launched = Process.Start(start))
                    {
                        if (launched == null) throw new InvalidOperationException("Não foi possível iniciar o aplicativo.");
                    }
                });
            }
            catch
            {
                // A restore failure is swallowed so that the original exception is the one
                // rethrown.
                try { runState.Restore(); installedState.Restore(); profileState.Restore(); }
                catch { }
                throw;
            }
            finally
            {
                // After a successful commit the stage path no longer exists; after a rollback it
                // holds the new files and is removed here.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
                catch { }
            }
        }

        private static void ExtractPayload(string destinationRoot)
        {
            // The trailing separator stops a sibling such as "dir-evil" from passing the prefix
            // check.
            string root = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (Stream input = OpenPayload())
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are folders; cliente.json and device.dat are
                    // skipped because Install writes its own.
                    if (string.IsNullOrEmpty(entry.Name) ||
                        string.Equals(entry.FullName, "cliente.json", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(entry.FullName, "device.dat", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // GetFullPath resolves ".." segments, so an entry such as "../x.exe" falls
                    // outside root and stops the extraction.
                    string destination = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("O pacote contém um caminho inválido.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream output = entry.Open())
                    using (FileStream file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        output.CopyTo(file);
                    }
                }
            }
        }

        private static Stream OpenPayload()
        {
            Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource);
            if (payload == null)
            {
                throw new InvalidDataException("Pacote interno não encontrado.");
            }
            return payload;
        }

        private static string FindApplication(string directory)
        {
            string[] files = Directory.GetFiles(directory, "*.exe", SearchOption.TopDirectoryOnly);
            if (files.Length != 1)
            {
                throw new InvalidDataException("Aplicativo principal não identificado.");
            }
            return files[0];
        }

        private static void RegisterStartup(string slug, string executable)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (run == null) throw new InvalidOperationException("Falha ao registrar a inicialização.");
                // The quoted path keeps spaces intact, and --background is passed each time this
                // user's Run entries start.
                run.SetValue("CentralSuporte_" + slug, "\"" + executable + "\" --background", RegistryValueKind.String);
            }
        }

        private static void MarkInstalled(string slug)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\SYSATRO Tecnologia\CentralSuporte"))
            {
                key.SetValue("Instalado", 1, RegistryValueKind.DWord);
                key.SetValue("Perfil", slug, RegistryValueKind.String);
            }
        }
    }

    /// <summary>
    /// Captures one HKCU value when constructed. A missing key or value is stored as null, and
    /// Restore then deletes the value; otherwise Restore writes back the original data and kind.
    /// DoNotExpandEnvironmentNames keeps expandable strings raw, so they are restored unchanged.
    /// </summary>
    sealed class RegistryValueState
    {
        private readonly string _path;
        private readonly string _name;
        private readonly object _value;
        private readonly RegistryValueKind _kind;
        internal RegistryValueState(string path, string name)
        {
            _path = path;
            _name = name;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                _value = key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                _kind = _value == null ? RegistryValueKind.String : key.GetValueKind(name);
            }
        }

        internal void Restore()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_path))
            {
                if (_value == null)
                {
                    key.DeleteValue(_name, false);
                }
                else
                {
                    key.SetValue(_name, _value, _kind);
                }
            }
        }
    }

    static class InstallationSwap
    {
        /// <summary>
        /// Stage and destination must be different folders with the same parent, so each
        /// Directory.Move is a rename inside one folder. Example: ".../cliente-7.stage-ab12" and
        /// ".../cliente-7" pass, while a stage elsewhere throws before anything moves.
        /// </summary>
        internal static void Commit(string stage, string destination, Action activate)
        {
            stage = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar);
            destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(stage, destination, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(stage), Path.GetDirectoryName(destination), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Diretório temporário fora do local de instalação.");
            }
            string backup = destination + ".backup-" + Guid.NewGuid().ToString("N");
            bool oldExisted = Directory.Exists(destination);
            bool movedOld = false;
            bool activated = false;
            try
            {
                if (oldExisted)
                {
                    // The old installation is renamed to a unique backup beside it rather than
                    // deleted, so it can be moved back.
                    Directory.Move(destination, backup);
                    movedOld = true;
                }
                Directory.Move(stage, destination);
                activated = true;
                activate();
            }
            catch
            {
                // Undoes the moves in reverse order: the new files go back to the stage path, then
                // the backup returns to the destination.
                if (activated)
                {
                    Directory.Move(destination, stage);
                }
                if (movedOld)
                {
                    Directory.Move(backup, destination);
                }
                throw;
            }
            // The backup is removed only after activation succeeds; if the delete fails, the
            // backup stays on disk without failing the install.
            try { if (movedOld) Directory.Delete(backup, true); }
            catch { }
        }
    }

    internal sealed class InstallationInUseException : IOException
    {
        /// <summary>
        /// The message asks the user to close the client from the tray icon; as an IOException it
        /// is also caught by handlers for that type.
        /// </summary>
        internal InstallationInUseException() : base("Feche a Central de Suporte pelo ícone próximo ao relógio e tente instalar novamente.")
        {
        }
    }
}
