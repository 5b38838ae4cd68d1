using System.Threading;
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
                Assert.False(TestProfile.OnUi(() => form.Visible));

                openRequest.Set();
                TestProfile.WaitFor(() => TestProfile.OnUi(() => form.Visible), "A janela não foi aberta.");
                TestProfile.Stop(form);
            }
        }

        [Fact]
        public void ProfileWithOnlyTheDeviceTokenLinks()
        {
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
