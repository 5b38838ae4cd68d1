/*
 * Runs the installer's own EnrollmentForm.InstallAsync on the tests' shared UI thread and reads
 * the outcome from its status label. It then inspects what the installation left behind: the Run
 * registry value, the profile files in company 90's folder, and whether that profile can register
 * with the server. The installer assembly is referenced under the alias "installer", and its
 * NorteRix types are reached through installer::.
 */
extern alias installer;

using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using EnrollmentForm = installer::NorteRix.EnrollmentForm;
using Installer = installer::NorteRix.Installer;

namespace CentralSuporte.Tests
{
    /// <summary>
    /// The installer's job through its window's code, for the stub server's test company (id 90),
    /// so a real installation is left alone.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// The folder path comes from the installer itself, so the test checks exactly where
        /// Install writes.
        /// </summary>
        private static readonly string Directory90 = Installer.InstallationDirectory(90);

        /// <summary>
        /// Creating, running and reading the form all happen on the UI thread. The form is disposed
        /// before the status text is returned.
        /// </summary>
        private static async Task<string> Install(string code)
        {
            EnrollmentForm form = TestProfile.OnUi(() => new EnrollmentForm());
            await TestProfile.OnUi(() => form.InstallAsync(code));
            string status = TestProfile.OnUi(() => form.Controls["status"].Text);
            TestProfile.Stop(form);
            return status;
        }

        /// <summary>The install starts the client it installed; the test closes it.</summary>
        private static void CloseInstalledClient()
        {
            // Kill matches processes whose command line contains this folder path, so it stops the
            // client launched from the installation.
            TestProfile.Kill(Directory90);
        }

        [Fact]
        public async Task EnrollmentInstallsTheClientThatLinksWithItsToken()
        {
            string status = await Install("TESTES-90");
            CloseInstalledClient();

            Assert.Equal("Central de Suporte instalada para Empresa de Testes e iniciada.", status);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The Run value name ends with the company slug, and it starts the installed
                // executable quoted, with --background.
                Assert.Equal("\"" + Path.Combine(Directory90, "CentralSuporte.exe") + "\" --background", run.GetValue("CentralSuporte_cliente-90"));
            }
            // ClientProfile.Load reads beside the test assembly, so the installed files are copied
            // there to test the installed client's own view.
            foreach (string file in new[] { "cliente.json", "device.dat" })
            {
                File.Copy(Path.Combine(Directory90, file), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), true);
            }
            ClientProfile profile = ClientProfile.Load();
            Assert.Equal("cliente-90", profile.Slug);
            Assert.Equal("Empresa de Testes", profile.Name);
            // The installed profile has no device key, so the registration below can only succeed
            // through the token in device.dat.
            Assert.Equal(string.Empty, profile.DeviceKey);
            using (var api = new ApiClient())
            {
                // This succeeds only if the server kept the token sent during enrollment.
                await api.RegisterDeviceAsync(profile, MachineInfo.Collect(null));
            }
        }

        [Fact]
        public async Task RefusedInstallsShowWhy()
        {
            Assert.Equal("Informe o código de ativação.", await Install("  "));
            Assert.Equal("Código de ativação inválido.", await Install("ERRADO-90"));

            // An exclusive handle on the executable (FileShare.None) keeps it from being replaced,
            // which is the case InstallationInUseException reports.
            Directory.CreateDirectory(Directory90);
            using (File.Open(Path.Combine(Directory90, "CentralSuporte.exe"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal("Feche a Central de Suporte pelo ícone próximo ao relógio e tente instalar novamente.", await Install("TESTES-90"));
            }
        }
    }
}
