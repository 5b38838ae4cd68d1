/*
 * Turns a company activation code into an installed client: InstallAsync makes a new device token,
 * EnrollAsync posts the code and token to the server, and the company id and name from the reply
 * go with the same token to Installer.Install. The Instalar button and the Enter key both reach
 * InstallAsync through one click handler. The status label is the only place the user sees the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CentralSuporte;

namespace NorteRix
{
    /// <summary>
    /// The installer's window. The company's activation code enrolls this installation with the
    /// support server under a new device token, and Installer.Install then puts the client in
    /// place with that token.
    /// </summary>
    sealed class EnrollmentForm : Form
    {
        /// <summary>
        /// Enrollment uses this one endpoint, with the operation chosen by the "action" field of
        /// the JSON body that EnrollAsync posts.
        /// </summary>
        private const string Endpoint = "https://painel.suporte.example/api/app.php";

        private readonly TextBox _code;
        private readonly Button _install;
        private readonly Label _status;

        internal EnrollmentForm()
        {
            Text = "Central de Suporte - Instalação";
            Icon = SupportIcon.Window;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(440, 250);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(new Label { Text = "Instalar a Central de Suporte", ForeColor = Color.FromArgb(23, 50, 77), Font = new Font("Segoe UI", 14, FontStyle.Bold), Location = new Point(25, 20), AutoSize = true });
            Controls.Add(new Label { Text = "Informe o código de ativação fornecido pela sua empresa.", ForeColor = Color.FromArgb(103, 116, 110), Location = new Point(27, 60), AutoSize = true });
            _code = new TextBox { Location = new Point(27, 90), Size = new Size(385, 30), Font = new Font("Segoe UI", 11) };
            _install = new Button { Text = "Instalar", Location = new Point(292, 135), Size = new Size(120, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(47, 103, 232), ForeColor = Color.White, Cursor = Cursors.Hand };
            _install.FlatAppearance.BorderSize = 0;
            // The name "status" lets code outside the form look the label up through
            // Controls["status"], as InstallerTests does to read each outcome.
            _status = new Label { Name = "status", Location = new Point(27, 185), Size = new Size(385, 50) };
            Controls.Add(_code);
            Controls.Add(_install);
            Controls.Add(_status);
            // With AcceptButton set, pressing Enter in the code box clicks Instalar, so both
            // routes run the same handler.
            AcceptButton = _install;
            // InstallAsync catches its own failures after validation and shows them in the status
            // label, so the awaited call needs no catch here.
            _install.Click += async delegate { await InstallAsync(_code.Text); };
        }

        /// <summary>
        /// Every outcome ends in the status line: success, the server's refusal, the client still
        /// running (InstallationInUseException's text) or any other failure's message.
        /// </summary>
        internal async Task InstallAsync(string code)
        {
            // Blank or whitespace-only input such as "  " stops here, before the button is
            // disabled or a token is made.
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowStatus("Informe o código de ativação.", Color.Firebrick);
                return;
            }
            // The button is disabled before the first await and re-enabled in finally, so while it
            // is off a second click cannot start a parallel enrollment, and it comes back after
            // success or failure alike.
            _install.Enabled = false;
            ShowStatus("Ativando a instalação...", Color.FromArgb(103, 116, 110));
            try
            {
                // Each attempt gets a fresh token. The same value is sent to the server in
                // EnrollAsync and given to Installer.Install, so the server and the installed
                // client hold the same credential.
                string token = DeviceCredential.Generate();
                Dictionary<string, object> company = await EnrollAsync(code.Trim(), token);
                string name = ClientProfile.GetText(company, "empresa", string.Empty);
                // If the reply has no cliente_id, the KeyNotFoundException ends in the catch below
                // and its message is shown. Convert.ToInt32 takes the number the serializer
                // produced, for example 90 for the test company.
                Installer.Install(Convert.ToInt32(company["cliente_id"]), name, token);
                ShowStatus("Central de Suporte instalada para " + name + " e iniciada.", Color.FromArgb(36, 140, 65));
            }
            catch (Exception exception)
            {
                // For a server refusal this is the server's own error text, set as the exception
                // message in EnrollAsync.
                ShowStatus(exception.Message, Color.Firebrick);
            }
            finally
            {
                _install.Enabled = true;
            }
        }

        private void ShowStatus(string text, Color color)
        {
            _status.Text = text;
            _status.ForeColor = color;
        }

        /// <summary>
        /// The server keeps the token for the company whose code it is, so the installed client's
        /// cliente_token calls are accepted. The reply gives the company's id and name.
        /// </summary>
        private static async Task<Dictionary<string, object>> EnrollAsync(string code, string token)
        {
            // The same serializer builds the request body and reads the reply into nested
            // dictionaries.
            var json = new JavaScriptSerializer();
            string body = json.Serialize(new Dictionary<string, object>
            {
                { "action", "ativar_instalacao" },
                { "codigo", code },
                { "cliente_token", token }
            });
            // A new HttpClient is made for each enrollment and disposed with it. A reply slower
            // than 30 seconds ends the request with an exception, whose message reaches the status
            // label.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (HttpResponseMessage response = await http.PostAsync(Endpoint, new StringContent(body, Encoding.UTF8, "application/json")))
            {
                // Success is judged from the JSON body's fields, not from the HTTP status code. A
                // body that cannot be parsed throws here and is reported like any other failure.
                Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                object ok;
                // A reply with no "ok" field counts as a refusal, the same as ok set to false.
                if (!result.TryGetValue("ok", out ok) || !Convert.ToBoolean(ok))
                {
                    // The server's "error" text becomes the message when present, otherwise the
                    // generic one. InstallAsync then shows it unchanged.
                    throw new InvalidOperationException(ClientProfile.GetText(result, "error", "Não foi possível ativar a instalação."));
                }
                return result;
            }
        }
    }
}
