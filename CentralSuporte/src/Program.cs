/*
 * Entry point that either applies a downloaded client update, when started with
 * --apply-client-update and its arguments, or starts the Windows Forms app as one instance per
 * session and profile. A named mutex built from the profile slug decides which process runs. A
 * second launch signals the first through a paired auto-reset event, unless it was started with
 * --background, and then exits.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CentralSuporte
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Restricts outgoing HTTPS connections to TLS 1.2 before any request is made.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12;

            // Update mode needs at least five arguments: three strings passed through in order,
            // then the process id, which stays 0 if args[4] is not a number. Restart is on unless
            // a sixth argument equals --no-restart, and no UI is shown.
            if (args.Length >= 5 &&
                string.Equals(args[0], "--apply-client-update",
                              StringComparison.OrdinalIgnoreCase))
            {
                int processId;
                int.TryParse(args[4], out processId);
                bool restart =
                    args.Length < 6 ||
                    !string.Equals(args[5], "--no-restart",
                                   StringComparison.OrdinalIgnoreCase);
                ClientUpdater.ApplyUpdate(
                    args[1], args[2], args[3], processId, restart);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With CatchException, exceptions on the UI thread go to the handler below, which
            // shows the message and keeps the app running.
            Application.SetUnhandledExceptionMode(
                UnhandledExceptionMode.CatchException);
            Application.ThreadException +=
                (sender, e) =>
                {
                    MessageBox.Show(
                        "O aplicativo encontrou um problema inesperado.\n\n" +
                        e.Exception.Message,
                        "Central de Suporte",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                };

            bool runInBackground = Array.Exists(
                args,
                value => string.Equals(
                    value,
                    "--background",
                    StringComparison.OrdinalIgnoreCase
                )
            );

            // The Local\ prefix scopes the mutex and event to the current session, so the
            // single-instance rule applies per logged-on session and per profile slug.
            string mutexName = "Local\\SysatroSupport_" +
                ClientProfile.Load().Slug;
            bool createdNew;
            using (var instanceLock = new Mutex(
                true,
                mutexName,
                out createdNew))
            using (var openRequest = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                mutexName + "_Open"))
            {
                // Another process owns the name: a foreground launch sets the event that the
                // running instance handed to its MainForm, and this process exits without a
                // window.
                if (!createdNew)
                {
                    if (!runInBackground)
                    {
                        openRequest.Set();
                    }
                    return;
                }

                try
                {
                    Application.Run(new MainForm(
                        runInBackground,
                        openRequest
                    ));
                }
                finally
                {
                    // Reached only by the owning instance, after the message loop ends.
                    instanceLock.ReleaseMutex();
                }
            }
        }
    }
}
