/*
 * Builds a throwaway installation folder and a zip package in a temp folder with a new GUID name,
 * runs ClientUpdater.ApplyUpdate synchronously, and then checks both the files left in the target
 * and the last entry of the updater's log. One test confirms that files belonging to the
 * installation survive an update. The other confirms that one entry escaping the package folder
 * cancels the whole update.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace CentralSuporte.Tests
{
    public class ClientUpdaterTests
    {
        /// <summary>
        /// ApplyUpdate reports its outcome in this log under local application data rather than
        /// through a return value, so the tests read it here.
        /// </summary>
        private static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CentralSuporte", "update.log");

        /// <summary>
        /// Every entry is written as "novo " plus its own name, so a test can tell which entry a
        /// file came from. For example, idiomas/pt-BR.txt holds "novo idiomas/pt-BR.txt". Names are
        /// used as given, including "../".
        /// </summary>
        private static string Package(string folder, params string[] entries)
        {
            string package = Path.Combine(folder, "pacote.zip");
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    {
                        writer.Write("novo " + entry);
                    }
                }
            }
            return package;
        }

        /// <summary>
        /// Skips empty lines and any line not starting with a digit, and returns the last one left.
        /// Last throws InvalidOperationException if no line qualifies.
        /// </summary>
        private static string LastLogLine()
        {
            return File.ReadAllLines(Log).Last(line => line.Length > 0 && char.IsDigit(line[0]));
        }

        [Fact]
        public void UpdateCopiesPackageButKeepsTheInstallationsOwnFiles()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atualizacao-" + Guid.NewGuid().ToString("N"))).FullName;
            string target = Directory.CreateDirectory(Path.Combine(folder, "instalado")).FullName;
            File.WriteAllText(Path.Combine(target, "CentralSuporte.exe"), "antigo");
            // The installation's own cliente.json holds its slug. The package ships a different
            // cliente.json, and the assertion below shows the installed one is kept.
            File.WriteAllText(Path.Combine(target, "cliente.json"), "{\"slug\":\"cliente-90\"}");
            string package = Package(folder, "CentralSuporte.exe", "idiomas/pt-BR.txt", "cliente.json");

            ClientUpdater.ApplyUpdate(package, target, Path.Combine(target, "CentralSuporte.exe"), 0, false);

            Assert.EndsWith("Atualização concluída.", LastLogLine());
            Assert.Equal("novo CentralSuporte.exe", File.ReadAllText(Path.Combine(target, "CentralSuporte.exe")));
            Assert.Equal("novo idiomas/pt-BR.txt", File.ReadAllText(Path.Combine(target, "idiomas", "pt-BR.txt")));
            Assert.Equal("{\"slug\":\"cliente-90\"}", File.ReadAllText(Path.Combine(target, "cliente.json")));
        }

        [Fact]
        public void EntryOutsideThePackageFolderAbortsTheUpdate()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atualizacao-" + Guid.NewGuid().ToString("N"))).FullName;
            string target = Directory.CreateDirectory(Path.Combine(folder, "instalado")).FullName;
            File.WriteAllText(Path.Combine(target, "CentralSuporte.exe"), "antigo");
            // "../fora.txt" would land in the parent temp folder, beside "instalado" and outside
            // the target.
            string package = Package(folder, "CentralSuporte.exe", "../fora.txt");

            ClientUpdater.ApplyUpdate(package, target, Path.Combine(target, "CentralSuporte.exe"), 0, false);

            // The failure is logged with the exception type and its message.
            Assert.Contains("Falha: System.IO.InvalidDataException: O pacote contém um caminho inválido.", LastLogLine());
            // The executable, a valid entry placed before the bad one, is still the old file, so
            // no part of the package was applied.
            Assert.Equal("antigo", File.ReadAllText(Path.Combine(target, "CentralSuporte.exe")));
            Assert.False(File.Exists(Path.Combine(folder, "fora.txt")));
        }
    }
}
