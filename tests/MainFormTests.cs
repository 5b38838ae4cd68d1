/*
 * Each test writes a profile, starts MainForm on the shared UI thread with a background flag and
 * an open-request handle, and polls with WaitFor for texts, visibility or windows before disposing
 * the form. Linked searches the whole control tree for the "Máquina vinculada" text. The download
 * test reaches a private method through reflection and answers its message boxes by setting
 * DialogResult on the open form found by its caption.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CentralSuporte.Tests
{
    public class MainFormTests
    {
        private static bool Linked(MainForm form)
        {
            return TestProfile.Texts(form).Exists(text => text.Contains("Máquina vinculada"));
        }

        [Fact]
        public void BackgroundStartLinksWithoutWindowAndOpenRequestShowsIt()
        {
            TestProfile.Write(TestProfile.DeviceKey, null);
            using (var openRequest = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                MainForm form = TestProfile.Start(true, openRequest);
                TestProfile.WaitFor(() => Linked(form), "A máquina não foi vinculada em segundo plano.");
                // A background start links the machine but leaves the window hidden.
                Assert.False(TestProfile.OnUi(() => form.Visible));

                // Setting the handle is the request to open; the form must become visible in
                // response.
                openRequest.Set();
                TestProfile.WaitFor(() => TestProfile.OnUi(() => form.Visible), "A janela não foi aberta.");
                TestProfile.Stop(form);
            }
        }

        /// <summary>The installer that the stub server hands out as download.anydesk.com (stubs/setup.sh).</summary>
        private const string ServedAnyDesk = "/tmp/centralsuporte-stubs/AnyDesk-signed.exe";

        /// <summary>
        /// Searches Application.OpenForms for a window with this caption and returns null while
        /// none is open.
        /// </summary>
        private static Form MessageBoxShown(string caption)
        {
            return TestProfile.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(box => box.Text == caption));
        }

        /// <summary>"Baixar AnyDesk", with its question box answered Yes.</summary>
        private static void DownloadAnyDesk(MainForm form)
        {
            // The method is looked up by its name. If it is renamed, GetMethod returns null and
            // the Invoke call throws.
            MethodInfo download = typeof(MainForm).GetMethod("DownloadAndRunAnyDeskAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            // The question box is modal, so the invoking call does not return while it is open.
            // Running it on the thread pool leaves this thread free to find and answer the box.
            Task.Run(() => TestProfile.OnUi(() => download.Invoke(form, new object[] { new Button() })));
            TestProfile.WaitFor(() => MessageBoxShown("Instalar AnyDesk") != null, "A confirmação do download não apareceu.");
            // Setting DialogResult on a modal form closes it with that result.
            TestProfile.OnUi(() => MessageBoxShown("Instalar AnyDesk").DialogResult = DialogResult.Yes);
        }

        [Fact]
        public void AnyDeskRunsOnlyWhenItsSignatureCoversTheDownloadedFile()
        {
            TestProfile.Write(TestProfile.DeviceKey, null);
            // The original bytes are kept so the served file can be restored after the damaged
            // run.
            byte[] signed = File.ReadAllBytes(ServedAnyDesk);
            using (var openRequest = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                MainForm form = TestProfile.Start(false, openRequest);
                DownloadAnyDesk(form);
                // Kill returns how many matching processes it found. A count above zero means the
                // signed installer was started, and the same call stops it.
                TestProfile.WaitFor(() => TestProfile.Kill("AnyDesk-Suporte.exe") > 0, "O instalador assinado do AnyDesk não foi aberto.");

                // A damaged download: one byte of the DOS stub's text differs from what was signed.
                byte[] damaged = (byte[])signed.Clone();
                // XOR with 0x20 flips one bit of one byte and leaves the file's length unchanged,
                // so only its content differs from what was signed.
                damaged[0x60] ^= 0x20;
                File.WriteAllBytes(ServedAnyDesk, damaged);
                try
                {
                    DownloadAnyDesk(form);
                    TestProfile.WaitFor(() => MessageBoxShown("Não foi possível instalar o AnyDesk") != null, "O instalador alterado não foi recusado.");
                    // A count of zero shows that the refused file was never started.
                    Assert.Equal(0, TestProfile.Kill("AnyDesk-Suporte.exe"));
                    TestProfile.OnUi(() => MessageBoxShown("Não foi possível instalar o AnyDesk").DialogResult = DialogResult.OK);
                }
                finally
                {
                    // Restored in finally, so later tests get the signed file even if an assertion
                    // above fails.
                    File.WriteAllBytes(ServedAnyDesk, signed);
                }
                TestProfile.Stop(form);
            }
        }

        [Fact]
        public void ProfileWithOnlyTheDeviceTokenLinks()
        {
            // An empty device key plus a saved token checks that the token alone is enough to
            // link.
            TestProfile.Write(string.Empty, TestProfile.Token);
            using (var openRequest = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                MainForm form = TestProfile.Start(false, openRequest);
                TestProfile.WaitFor(() => Linked(form), "A máquina com token não foi vinculada.");
                TestProfile.Stop(form);
            }
        }

        [Fact]
        public void ProfileWithoutCredentialIsNotLinked()
        {
            // Neither a device key nor a token is given, so the form must show the not-linked
            // notice.
            TestProfile.Write(string.Empty, null);
            using (var openRequest = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                MainForm form = TestProfile.Start(false, openRequest);
                TestProfile.WaitFor(() => TestProfile.Texts(form).Exists(text => text.Contains("ainda não vinculado")), "O aviso de aplicativo não vinculado não apareceu.");
                TestProfile.Stop(form);
            }
        }
    }
}
