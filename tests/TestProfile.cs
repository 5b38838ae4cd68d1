using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CentralSuporte.Tests
{
    /// <summary>
    /// The client reads cliente.json and device.dat beside its own assembly, so the tests write
    /// them into their output folder, for the stub server's test company.
    /// </summary>
    internal static class TestProfile
    {
        internal const string DeviceKey = "chave-testes-0090";
        internal const string Token = "a5231851b7ef028293920606f1d4dcff8076324ac0096ace2050cd0bfd68e702";

        internal static ClientProfile Write(string deviceKey, string token)
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(directory, "cliente.json"),
                "{\"slug\":\"cliente-90\",\"nome\":\"Empresa de Testes\",\"chave_dispositivo\":\"" + deviceKey + "\"}");
            File.Delete(Path.Combine(directory, "device.dat"));
            if (token != null) DeviceCredential.Save(directory, token);
            return ClientProfile.Load();
        }

        /// <summary>
        /// Every window of the tests lives on this one UI thread: Mono's WinForms posts all async
        /// continuations to the thread that first made its synchronization context.
        /// </summary>
        private static readonly Control UiThread = StartUiThread();

        private static Control StartUiThread()
        {
            Control marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(delegate ()
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return marshal;
        }

        internal static T OnUi<T>(Func<T> action)
        {
            return (T)UiThread.Invoke(action);
        }

        /// <summary>Creates MainForm and makes it visible, as Application.Run does in Program.Main.</summary>
        internal static MainForm Start(bool runInBackground, EventWaitHandle openRequest)
        {
            return OnUi(delegate
            {
                var form = new MainForm(runInBackground, openRequest);
                form.Visible = true;
                return form;
            });
        }

        internal static void Stop(Form form)
        {
            OnUi(delegate { form.Dispose(); return true; });
        }

        /// <summary>Every text the form shows, read on its own thread.</summary>
        internal static List<string> Texts(Control form)
        {
            return OnUi(delegate { return Descendants(form).Select(c => c.Text).ToList(); });
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        /// <summary>Kills the processes whose command line holds the text; returns how many.</summary>
        internal static int Kill(string commandLine)
        {
            int killed = 0;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(commandLine)) { process.Kill(); killed++; }
                    }
                    catch (IOException) { }
                }
            }
            return killed;
        }

        internal static void WaitFor(Func<bool> condition, string what)
        {
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, what);
                Thread.Sleep(100);
            }
        }
    }
}
