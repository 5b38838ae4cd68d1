/*
 * Runs a support-desk window that lives in the system tray and starts on a workstation screen
 * where anyone can open a ticket, with this machine's diagnostics sent along. On start it
 * registers the machine with the server and, once that succeeds, sends a heartbeat every five
 * minutes that refreshes the public IP and the connection status. "Acesso do gestor" swaps to a
 * login screen, and a successful login builds a shell with a sidebar for the machine summary, a
 * new ticket and the ticket list. Each screen is built in code on the form itself, over the shared
 * profile, API client, machine data and category list. Closing the window only hides it; "Sair" in
 * the tray menu ends the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CentralSuporte
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and read by every screen builder for name, colours, logo
        /// and support text; ApplyLoginResult overwrites its branding from the login response.
        /// </summary>
        private readonly ClientProfile _profile;
        private readonly ApiClient _api;
        /// <summary>
        /// Collected once at construction; only the public IP changes later, through SetPublicIp
        /// after registration and each heartbeat.
        /// </summary>
        private readonly MachineInfo _machine;
        /// <summary>
        /// Visible from construction, so a hidden background start still shows the icon; Dispose
        /// hides and releases it.
        /// </summary>
        private readonly NotifyIcon _tray;

        /// <summary>
        /// The shell fields below are assigned only by BuildShell; ClearContent, ShowSummary,
        /// ShowNewTicket and ShowTicketsAsync use _content and _pageTitle, so they must run after
        /// it.
        /// </summary>
        private Panel _sidebar;
        private Panel _content;
        private PictureBox _logo;
        private Label _brandName;
        private Label _pageTitle;
        private Button _summaryButton;
        private Button _newTicketButton;
        private Button _ticketsButton;
        /// <summary>
        /// Categories for the logged-in ticket form, filled by ApplyLoginResult. The workstation
        /// combo box below gets its own list from the device registration response instead.
        /// </summary>
        private List<CategoryItem> _categories = new List<CategoryItem>();
        /// <summary>
        /// The four workstation controls are replaced on each BuildWorkstation and updated later by
        /// InitializeDeviceAsync and the heartbeat tick.
        /// </summary>
        private ComboBox _deviceCategory;
        private Label _deviceConnectionStatus;
        private Label _devicePublicIp;
        private Label _deviceAnyDesk;
        /// <summary>
        /// Created only after a successful registration; BuildWorkstation stops and disposes it, so
        /// rebuilding the screen and registering again leaves a single timer ticking.
        /// </summary>
        private System.Windows.Forms.Timer _heartbeatTimer;
        private readonly bool _runInBackground;

        /// <summary>
        /// runInBackground keeps the window hidden at start, with only the tray icon. A signal on
        /// openRequest, sent by a second foreground start, shows the window as "Abrir" does.
        /// </summary>
        public MainForm(bool runInBackground, EventWaitHandle openRequest)
        {
            _runInBackground = runInBackground;
            // The profile is read before Text is set, because the window title uses its name.
            _profile = ClientProfile.Load();
            _api = new ApiClient();
            _machine = MachineInfo.Collect(null);
            Text = _profile.Name + " - Central de Suporte";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1080, 700);
            Size = new Size(1280, 820);
            BackColor = Color.FromArgb(244, 247, 251);
            Font = new Font("Segoe UI", 9F);

            // The tray menu and a double-click both go through ShowFromTray, the same path used
            // when another start signals openRequest.
            _tray = new NotifyIcon { Text = "Central de Suporte", Icon = SupportIcon.Tray, Visible = true };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Abrir", null, delegate { ShowFromTray(); });
            // The icon is hidden before Application.Exit; that close has reason
            // ApplicationExitCall, which OnFormClosing lets through.
            trayMenu.Items.Add("Sair", null, delegate { _tray.Visible = false; Application.Exit(); });
            _tray.ContextMenuStrip = trayMenu;
            _tray.DoubleClick += delegate { ShowFromTray(); };
            FormClosing += OnFormClosing;

            // The first screen is built here, before the handle exists, so both a normal and a
            // background start begin on the workstation screen.
            BuildWorkstation();
            // Registration waits until the window has been shown and awaits the server without
            // blocking the UI thread. A background start registers in SetVisibleCore instead.
            Shown += async delegate { if (!_runInBackground) await InitializeDeviceAsync(); };
            // The synchronization context belongs to the UI thread, so the window is shown there.
            SynchronizationContext ui = SynchronizationContext.Current;
            // The wait callback runs on a thread-pool thread, so it posts to the captured UI
            // context. With executeOnlyOnce false and an infinite timeout, every signal shows the
            // window and no timeout callback ever fires.
            ThreadPool.RegisterWaitForSingleObject(openRequest, delegate { ui.Post(delegate { ShowFromTray(); }, null); }, null, Timeout.Infinite, false);
        }

        /// <summary>
        /// Application.Run makes the form visible through this method, and Show and Hide also pass
        /// through it.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // The first show of a background start only creates the handle and links the machine.
            if (_runInBackground && !IsHandleCreated)
            {
                // Creating the handle here lets later async continuations and Posts reach the UI
                // thread while the window stays hidden. After this, IsHandleCreated is true, so
                // later calls from ShowFromTray fall through to the base method.
                CreateHandle();
                base.SetVisibleCore(false);
                // Not awaited: registration runs in the background and reports only through the
                // status label.
                _ = InitializeDeviceAsync();
                return;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Builds the anonymous ticket screen: a branded left panel, a top bar with status and
        /// buttons, a machine report and the ticket form. It is the first screen and also the
        /// target of the login screen's back button, which calls InitializeDeviceAsync after it.
        /// </summary>
        private void BuildWorkstation()
        {
            if (_heartbeatTimer != null) { _heartbeatTimer.Stop(); _heartbeatTimer.Dispose(); _heartbeatTimer = null; }
            // The previous screen's controls are disposed, so their window handles are released.
            foreach (Control control in Controls.Cast<Control>().ToArray()) control.Dispose();
            Controls.Clear();
            // The login screen sets AcceptButton to its own button, which has just been disposed,
            // so it is cleared here.
            AcceptButton = null;
            var left = new Panel { Dock = DockStyle.Left, Width = 500, BackColor = Color.FromArgb(13, 35, 60) };
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 246, 242) };
            // Adding the Fill panel first keeps it in front of the left panel in the z-order, so
            // the left panel docks first and the right panel takes the space that remains.
            Controls.Add(right);
            Controls.Add(left);

            if (!string.IsNullOrWhiteSpace(_profile.LogoPath))
            {
                // A missing or unreadable logo file is ignored and the panel simply has no logo.
                try
                {
                    left.Controls.Add(new PictureBox { Image = Image.FromFile(_profile.LogoPath), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Location = new Point(48, 35), Size = new Size(300, 105) });
                }
                catch { }
            }
            left.Controls.Add(new Label { Text = "—   SUPORTE INTELIGENTE", ForeColor = _profile.AccentColor, Font = new Font("Segoe UI", 8, FontStyle.Bold), Location = new Point(52, 170), AutoSize = true });
            left.Controls.Add(new Label { Text = "Resolva hoje.", ForeColor = Color.White, Font = new Font("Segoe UI", 31, FontStyle.Bold), Location = new Point(48, 205), AutoSize = true });
            left.Controls.Add(new Label { Text = "Trabalhe melhor\namanhã.", ForeColor = _profile.AccentColor, Font = new Font("Segoe UI", 29, FontStyle.Bold), Location = new Point(48, 258), Size = new Size(410, 110) });
            left.Controls.Add(new Label { Text = "Abra seu chamado em poucos segundos. O diagnóstico desta máquina segue automaticamente para agilizar o atendimento.", ForeColor = Color.FromArgb(184, 202, 218), Font = new Font("Segoe UI", 10.5f), Location = new Point(52, 392), Size = new Size(390, 76) });
            // AddFeature puts the three numbered items on one row; these lefts (52, 193 and 335)
            // are spaced 141 or 142 pixels apart.
            AddFeature(left, "01", "Dados\nprotegidos", 52); AddFeature(left, "02", "Rotina\nsimplificada", 193); AddFeature(left, "03", "Atendimento\nrastreável", 335);

            var topbar = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
            right.Controls.Add(topbar);
            _deviceConnectionStatus = new Label { Text = "●  Conectando ao inventário...", ForeColor = Color.FromArgb(96, 112, 102), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Location = new Point(24, 25), AutoSize = true };
            topbar.Controls.Add(_deviceConnectionStatus);
            var manager = TopButton("Acesso do gestor", 155, Color.White, Color.FromArgb(61,78,69));
            // The right edge is kept in view with a floor. With a 780-pixel bar the manager button
            // sits at 600 and the remote-access button at 445; at 600 pixels both hit the floors
            // of 460 and 305, which leaves a 10-pixel gap after the 145-pixel button.
            manager.Anchor = AnchorStyles.Top | AnchorStyles.Right; manager.Left = Math.Max(460, topbar.ClientSize.Width - 180); topbar.Controls.Add(manager);
            // The caption depends only on whether MachineInfo found an executable path at
            // collection time.
            var anyDesk = TopButton(string.IsNullOrWhiteSpace(_machine.AnyDeskPath) ? "Baixar AnyDesk" : "Abrir AnyDesk", 145, Color.FromArgb(239, 68, 59), Color.White);
            anyDesk.Anchor = AnchorStyles.Top | AnchorStyles.Right; anyDesk.Left = Math.Max(305, topbar.ClientSize.Width - 335); topbar.Controls.Add(anyDesk);
            topbar.Resize += delegate { manager.Left = Math.Max(460, topbar.ClientSize.Width - 180); anyDesk.Left = Math.Max(305, topbar.ClientSize.Width - 335); };
            manager.Click += delegate { BuildLogin(); };
            anyDesk.Click += async delegate
            {
                // The path is checked again when clicked, because the file may have been removed
                // since collection; a missing file goes to the download flow.
                if (!string.IsNullOrWhiteSpace(_machine.AnyDeskPath) && File.Exists(_machine.AnyDeskPath)) Process.Start(_machine.AnyDeskPath);
                else await DownloadAndRunAnyDeskAsync(anyDesk);
            };

            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 24, 28, 28), BackColor = right.BackColor };
            // Both panels are brought forward and the top bar last, so it stays drawn above the
            // scrolling area.
            right.Controls.Add(scroll); scroll.BringToFront(); topbar.BringToFront();
            var content = new Panel { Location = new Point(28, 22), Size = new Size(690, 950), BackColor = right.BackColor, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            scroll.Controls.Add(content);
            // 56 is the scroll panel's left and right padding (28 each). A 780-pixel client area
            // gives a 724-pixel form, and anything narrower than 696 stays at the 640 minimum.
            scroll.Resize += delegate { content.Width = Math.Max(640, scroll.ClientSize.Width - 56); };
            content.Controls.Add(new Label { Text = "NOVO ATENDIMENTO", ForeColor = _profile.AccentColor, Font = new Font("Segoe UI", 8, FontStyle.Bold), Location = new Point(0, 0), AutoSize = true });
            content.Controls.Add(new Label { Text = "Como podemos ajudar?", ForeColor = Color.FromArgb(23,35,29), Font = new Font("Segoe UI", 25, FontStyle.Bold), Location = new Point(-3, 24), AutoSize = true });
            content.Controls.Add(new Label { Text = "Não é necessário entrar. Informe seu nome e descreva o que está acontecendo.", ForeColor = Color.FromArgb(107,117,111), Location = new Point(1, 74), AutoSize = true });
            var diagnosticsPanel = new Panel { Location = new Point(0,112), Size = new Size(690, 235), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(diagnosticsPanel);
            diagnosticsPanel.Controls.Add(new Label { Text = "RELATÓRIO RÁPIDO DA MÁQUINA", ForeColor = Color.FromArgb(117,130,122), Font = new Font("Segoe UI", 8, FontStyle.Bold), Location = new Point(16, 13), AutoSize = true });
            var machineTitle = new Label { Text = _machine.ComputerName, ForeColor = Color.FromArgb(33,47,39), Font = new Font("Segoe UI", 13, FontStyle.Bold), Location = new Point(16, 35), AutoSize = true };
            diagnosticsPanel.Controls.Add(machineTitle);
            // && binds tighter than ||, so either condition warns: 43200 seconds of uptime (12
            // hours) or more, or a free share under 12% of the disk. The division runs only when
            // the total is positive. For example, 20 GB free of 200 GB gives 0.10 and shows
            // ATENÇÃO.
            bool warning = _machine.UptimeSeconds >= 43200 || _machine.DiskTotalGb > 0 && (_machine.DiskFreeGb / _machine.DiskTotalGb) < .12;
            var statusBadge = new Label { Text = warning ? "●  ATENÇÃO" : "●  SAUDÁVEL", ForeColor = warning ? Color.FromArgb(180,100,20) : Color.FromArgb(36,140,65), Font = new Font("Segoe UI", 8, FontStyle.Bold), Location = new Point(570, 20), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            diagnosticsPanel.Controls.Add(statusBadge);
            // The public IP and remote-access ID value labels are kept in fields so later code can
            // rewrite them. The three columns start at 16, 235 and 454, which is 219 pixels apart
            // for 205-pixel values.
            AddDiagnostic(diagnosticsPanel, "Usuário", _machine.Domain + "\\" + _machine.UserName, 16, 73); AddDiagnostic(diagnosticsPanel, "IP local", _machine.LocalIps, 235, 73); _devicePublicIp=AddDiagnostic(diagnosticsPanel, "IP público", _machine.PublicIp, 454, 73);
            AddDiagnostic(diagnosticsPanel, "Sistema", _machine.OperatingSystem, 16, 124); AddDiagnostic(diagnosticsPanel, "Memória", _machine.Memory, 235, 124); AddDiagnostic(diagnosticsPanel, "Disco livre", _machine.DiskFreeGb + " de " + _machine.DiskTotalGb + " GB", 454, 124);
            AddDiagnostic(diagnosticsPanel, "Tempo ligada", _machine.UptimeText(), 16, 175); AddDiagnostic(diagnosticsPanel, "Domínio", _machine.Domain, 235, 175); _deviceAnyDesk=AddDiagnostic(diagnosticsPanel, "AnyDesk ID", _machine.AnyDeskId, 454, 175);
            // Each form row below is placed at an offset from this base: label at +0 and field at
            // +24, then the next row 79 pixels lower.
            int y = 372;
            var requesterLabel = FormLabel("Quem está solicitando?", y); var requester = FormTextBox(y + 24, 690);
            var titleLabel = FormLabel("Assunto", y + 79); var title = FormTextBox(y + 103, 690);
            // The single placeholder with id 0 stays until registration replaces the list through
            // LoadDeviceCategories.
            var categoryLabel = FormLabel("Categoria", y + 158); _deviceCategory = new ComboBox { Location = new Point(5, y + 182), Size = new Size(335, 31), DropDownStyle = ComboBoxStyle.DropDownList }; _deviceCategory.Items.Add(new CategoryItem(0, "Carregando categorias...")); _deviceCategory.SelectedIndex = 0;
            // The selected text itself, such as "MEDIA", is what the request sends as priority.
            var priorityLabel = FormLabel("Prioridade", y + 158); priorityLabel.Left = 355; var priority = new ComboBox { Location = new Point(355, y + 182), Size = new Size(340, 31), DropDownStyle = ComboBoxStyle.DropDownList }; priority.Items.AddRange(new object[] { "BAIXA", "MEDIA", "ALTA", "CRITICA" }); priority.SelectedItem = "MEDIA";
            var describeLabel = FormLabel("Conte o que aconteceu", y + 232);
            var description = new TextBox { Location = new Point(5, y + 256), Size = new Size(690, 105), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle };
            var submit = new Button { Text = "Abrir chamado                                      →", Location = new Point(5, y + 382), Size = new Size(690, 51), FlatStyle = FlatStyle.Flat, BackColor = _profile.AccentColor, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            submit.FlatAppearance.BorderSize = 0;
            var restartButton = new Button { Text = "Reiniciar computador", Location = new Point(5, y + 450), Size = new Size(170, 38), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(145,61,53), Cursor = Cursors.Hand };
            restartButton.FlatAppearance.BorderColor = Color.FromArgb(228,204,201);
            content.Controls.Add(requesterLabel); content.Controls.Add(requester); content.Controls.Add(titleLabel); content.Controls.Add(title); content.Controls.Add(categoryLabel); content.Controls.Add(_deviceCategory); content.Controls.Add(priorityLabel); content.Controls.Add(priority); content.Controls.Add(describeLabel); content.Controls.Add(description); content.Controls.Add(submit); content.Controls.Add(restartButton);
            // All three text fields are required. The button is disabled while the request runs,
            // so a second click cannot send a duplicate ticket.
            submit.Click += async delegate
            {
                if (string.IsNullOrWhiteSpace(requester.Text) || string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(description.Text))
                { MessageBox.Show("Informe seu nome, o assunto e a descrição.", "Chamado", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
                submit.Enabled = false; submit.Text = "Enviando diagnóstico e chamado...";
                try
                {
                    var category = _deviceCategory.SelectedItem as CategoryItem;
                    // Fields are trimmed, and a missing category selection is sent as 0, the same
                    // id as the placeholder.
                    var response = await _api.CreateDeviceTicketAsync(_profile,_machine,requester.Text.Trim(),title.Text.Trim(),description.Text.Trim(),Convert.ToString(priority.SelectedItem),category==null?0:category.Id);
                    MessageBox.Show("Chamado aberto com sucesso.\n\nProtocolo: " + ClientProfile.GetText(response, "protocolo", string.Empty), "Tudo certo", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // The requester name is kept and only the subject and description are cleared,
                    // so the same person can file another ticket.
                    title.Clear(); description.Clear();
                }
                catch (Exception exception) { MessageBox.Show(exception.Message, "Não foi possível abrir o chamado", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { submit.Enabled = true; submit.Text = "Abrir chamado                                      →"; }
            };
            restartButton.Click += async delegate { await RequestRestartAsync(); };
        }
        /// <summary>
        /// Top = 15 centres the 38-pixel button in the 68-pixel top bar (15 + 38 + 15).
        /// </summary>
        private Button TopButton(string text,int width,Color background,Color foreground){return new Button{Text=text,Size=new Size(width,38),Top=15,FlatStyle=FlatStyle.Flat,BackColor=background,ForeColor=foreground,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),Cursor=Cursors.Hand,FlatAppearance={BorderColor=Color.FromArgb(218,224,220)}};}
        /// <summary>
        /// Adds an uppercase caption and a value 17 pixels below it. It returns the value label so
        /// callers can update that text later; long values end in an ellipsis within 205 pixels.
        /// </summary>
        private static Label AddDiagnostic(Panel panel, string label, string value, int left, int top)
        {
            panel.Controls.Add(new Label { Text = label.ToUpperInvariant(), ForeColor = Color.FromArgb(145,155,149), Font = new Font("Segoe UI", 7, FontStyle.Bold), Location = new Point(left, top), AutoSize = true });
            var valueLabel = new Label { Text = value, ForeColor = Color.FromArgb(48,63,54), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(left, top + 17), Size = new Size(205, 22), AutoEllipsis = true };
            panel.Controls.Add(valueLabel);
            return valueLabel;
        }
        /// <summary>
        /// Registers this machine with the server, shows the result in the status label, loads the
        /// workstation categories and starts the heartbeat timer. It reads the workstation fields,
        /// so it must follow a BuildWorkstation.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeDeviceAsync()
        {
            // Without a device token or key the machine is neither registered nor given a heartbeat
            // timer. The categories box keeps its placeholder entry, whose id is 0.
            if (!_profile.HasDeviceCredential) { _deviceConnectionStatus.Text = "●  Aplicativo ainda não vinculado a uma empresa"; _deviceConnectionStatus.ForeColor = Color.Firebrick; return; }
            try
            {
                // The server reports the public IP it sees, and that replaces the machine's value.
                // The label is null only if the workstation screen was never built.
                var response=await _api.RegisterDeviceAsync(_profile,_machine); _machine.SetPublicIp(ClientProfile.GetText(response,"ip_publico",string.Empty)); if(_devicePublicIp!=null) _devicePublicIp.Text=_machine.PublicIp;
                // Categories come from the same registration response, so there is no separate
                // request for them.
                _deviceConnectionStatus.Text = "●  Máquina vinculada · status enviado agora"; _deviceConnectionStatus.ForeColor = Color.FromArgb(36,140,65); LoadDeviceCategories(response);
                // 300000 ms means a heartbeat every 5 minutes. A failed heartbeat only changes the
                // status text and colour. The timer keeps running, so the next successful tick
                // sets the text and colour again.
                _heartbeatTimer = new System.Windows.Forms.Timer { Interval = 300000 };
                // Each tick runs on the UI thread, so the async handler can update the labels
                // directly.
                _heartbeatTimer.Tick += async delegate {
                    try { var heartbeat=await _api.HeartbeatAsync(_profile,_machine); _machine.SetPublicIp(ClientProfile.GetText(heartbeat,"ip_publico",string.Empty)); if(_devicePublicIp!=null) _devicePublicIp.Text=_machine.PublicIp; _deviceConnectionStatus.Text = "●  Máquina vinculada · status atualizado " + DateTime.Now.ToString("HH:mm"); _deviceConnectionStatus.ForeColor = Color.FromArgb(36,140,65); }
                    catch { _deviceConnectionStatus.Text = "●  Sem comunicação com o servidor"; _deviceConnectionStatus.ForeColor = Color.FromArgb(180,100,20); }
                };
                _heartbeatTimer.Start();
            }
            catch (Exception exception) { _deviceConnectionStatus.Text = "●  " + exception.Message; _deviceConnectionStatus.ForeColor = Color.Firebrick; }
        }
        /// <summary>
        /// Replaces the workstation category list with "Selecione" (id 0) at index 0, followed by
        /// the server's categories. A missing or non-array "categorias" leaves only that entry, and
        /// entries that are not dictionaries are skipped. An entry without "id" or "nome" throws,
        /// which the caller shows as the status text before any timer is made.
        /// </summary>
        private void LoadDeviceCategories(Dictionary<string,object> response)
        {
            if (_deviceCategory == null) return; _deviceCategory.Items.Clear(); _deviceCategory.Items.Add(new CategoryItem(0, "Selecione"));
            object rawCategories; var categories = response.TryGetValue("categorias", out rawCategories) ? rawCategories as object[] : null;
            if (categories != null) foreach (var raw in categories) { var category = raw as Dictionary<string, object>; if (category != null) _deviceCategory.Items.Add(new CategoryItem(Convert.ToInt32(category["id"]), Convert.ToString(category["nome"]))); }
            _deviceCategory.SelectedIndex = 0;
        }
        /// <summary>
        /// Asks for consent, downloads the installer to a fixed name in the temp folder and runs it
        /// only after its Authenticode signature checks pass. The button is disabled during the
        /// work and restored in finally.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadAndRunAnyDeskAsync(Button button)
        {
            if (MessageBox.Show("O AnyDesk será baixado diretamente do site oficial e aberto para instalação. Deseja continuar?", "Instalar AnyDesk", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            button.Enabled=false; string originalText=button.Text; button.Text="Baixando...";
            // The fixed name means each download overwrites the previous one.
            string destination=Path.Combine(Path.GetTempPath(),"AnyDesk-Suporte.exe");
            try
            {
                using(var http=new HttpClient()){ byte[] content=await http.GetByteArrayAsync("https://download.anydesk.com/AnyDesk.exe"); File.WriteAllBytes(destination,content); }
                // Reads the signer certificate embedded in the downloaded file; an unsigned file
                // throws here and goes to the catch.
                var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(destination));
                string subject=certificate.Subject ?? string.Empty;
                // The signature must also cover this very file: the signed data passes its
                // signer's check, and the Authenticode digest it holds equals the file's own, the
                // image hashed without its checksum, its certificate table entry and that table.
                byte[] image=File.ReadAllBytes(destination); int header=BitConverter.ToInt32(image,0x3C)+24, entry=header+(BitConverter.ToUInt16(image,header)==0x20B?144:128), table=BitConverter.ToInt32(image,entry);
                // The first 8 bytes of the table are the certificate entry header (length,
                // revision, type), so the rest is decoded as PKCS#7 signed data.
                // CheckSignature(true) checks only the signature, and the chain is checked
                // separately by Verify below.
                var signature=new System.Security.Cryptography.Pkcs.SignedCms(); signature.Decode(image.Skip(table+8).Take(BitConverter.ToInt32(image,entry+4)-8).ToArray()); signature.CheckSignature(true);
                // The digest algorithm is the signer's. For example, with the PE header at 0x80
                // the optional header starts at 152 and the entry at 296, so the hashed ranges are
                // 0–216, 220–296 and 304 up to the table, skipping the 4-byte checksum and the
                // 8-byte entry.
                byte[] digest; using(HashAlgorithm hash=HashAlgorithm.Create(signature.SignerInfos[0].DigestAlgorithm.FriendlyName)){ hash.TransformBlock(image,0,header+64,null,0); hash.TransformBlock(image,header+68,entry-header-68,null,0); hash.TransformFinalBlock(image,entry+8,table-entry-8); digest=hash.Hash; }
                // Takes the last digest-length bytes of the signed content, which is where the
                // signed file digest sits.
                byte[] signedDigest=signature.ContentInfo.Content.Skip(signature.ContentInfo.Content.Length-digest.Length).ToArray();
                // The installer runs only when the signer subject contains "AnyDesk" or
                // "philandro" (case-insensitive), the certificate chain passes Verify() and the
                // signed digest matches the file. Any check failing blocks the launch.
                if((subject.IndexOf("AnyDesk",StringComparison.OrdinalIgnoreCase)<0 && subject.IndexOf("philandro",StringComparison.OrdinalIgnoreCase)<0) || !certificate.Verify() || !signedDigest.SequenceEqual(digest))
                    throw new InvalidOperationException("A assinatura digital do instalador não corresponde ao AnyDesk.");
                // UseShellExecute lets the shell start the installer, including any elevation it
                // asks for.
                Process.Start(new ProcessStartInfo { FileName=destination, UseShellExecute=true });
            }
            catch(Exception exception){ MessageBox.Show(exception.Message,"Não foi possível instalar o AnyDesk",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
            finally{ button.Enabled=true; button.Text=originalText; }
        }
        /// <summary>
        /// Restarts this computer after a support password in a modal dialog matches and the user
        /// confirms a second time. The restart is logged to the server first, but a logging failure
        /// does not stop it.
        /// </summary>
        private async System.Threading.Tasks.Task RequestRestartAsync()
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Autorizar reinício"; dialog.StartPosition=FormStartPosition.CenterParent; dialog.FormBorderStyle=FormBorderStyle.FixedDialog; dialog.MinimizeBox=false; dialog.MaximizeBox=false; dialog.ClientSize=new Size(365, 185); dialog.BackColor=Color.White; dialog.Font=new Font("Segoe UI",9);
                dialog.Controls.Add(new Label { Text="Senha de suporte", Font=new Font("Segoe UI",9,FontStyle.Bold), Location=new Point(25,22), AutoSize=true });
                dialog.Controls.Add(new Label { Text="Após a confirmação, o computador reiniciará em 5 segundos.", ForeColor=Color.FromArgb(103,116,110), Location=new Point(25,47), Size=new Size(315,38) });
                TextBox password = new TextBox { Location=new Point(25,87), Size=new Size(315,30), UseSystemPasswordChar=true, Font=new Font("Segoe UI",11) };
                dialog.Controls.Add(password);
                Button confirm = new Button { Text="Continuar", DialogResult=DialogResult.OK, Location=new Point(220,132), Size=new Size(120,34), BackColor=Color.FromArgb(177,50,50), ForeColor=Color.White, FlatStyle=FlatStyle.Flat }; confirm.FlatAppearance.BorderSize=0;
                Button cancel = new Button { Text="Cancelar", DialogResult=DialogResult.Cancel, Location=new Point(95,132), Size=new Size(115,34), FlatStyle=FlatStyle.Flat };
                dialog.Controls.Add(confirm); dialog.Controls.Add(cancel); dialog.AcceptButton=confirm; dialog.CancelButton=cancel;
                // Cancel, Escape or closing the dialog all end here with no restart.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The password's UTF-8 bytes are hashed with SHA-256 and turned into lowercase hex
                // without dashes (for example "AB-01" becomes "ab01") before an exact ordinal
                // comparison with the fixed digest.
                string hash; using (SHA256 sha = SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password.Text))).Replace("-",string.Empty).ToLowerInvariant();
                if (!string.Equals(hash, "7a5df5ffa0dec2228d90b8d0a0f1b0767b748b0a41314c123075b8289e4e053f", StringComparison.Ordinal))
                { MessageBox.Show("Senha de suporte incorreta.", "Reinício cancelado", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            // The password dialog has been disposed by now; this second prompt is a separate
            // confirmation with its own Yes/No.
            if (MessageBox.Show("Confirma o reinício deste computador em 5 segundos?\n\nSalve qualquer trabalho aberto antes de continuar.", "Confirmar reinício", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // Any error from the log call is swallowed, so the restart goes ahead even when
                // the server cannot be reached.
                await _api.LogRestartAsync(_profile,_machine);
            }
            catch { }
            // /r restarts, /t 5 waits 5 seconds and /c shows the message; no console window opens.
            Process.Start(new ProcessStartInfo { FileName="shutdown.exe", Arguments="/r /t 5 /c \"Reinício solicitado pela Central de Suporte\"", UseShellExecute=false, CreateNoWindow=true });
        }

        /// <summary>
        /// Replaces the whole window with the manager login screen: a branded left panel and a
        /// centred login card. A successful login moves to the shell; the back button returns to
        /// the workstation screen.
        /// </summary>
        private void BuildLogin()
        {
            // Copying to an array is needed because disposing a control removes it from the
            // collection being enumerated.
            foreach (Control control in Controls.Cast<Control>().ToArray()) control.Dispose();
            Controls.Clear();
            var left = new Panel
            {
                Dock = DockStyle.Left,
                Width = 585,
                BackColor = _profile.PrimaryColor
            };
            var right = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(247, 246, 242)
            };
            Controls.Add(right);
            Controls.Add(left);

            var backButton = new Button
            {
                Text = "← Voltar para abrir chamado",
                Location = new Point(20, 18),
                Size = new Size(190, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = right.BackColor,
                ForeColor = Color.FromArgb(91, 105, 97),
                Cursor = Cursors.Hand
            };
            backButton.FlatAppearance.BorderSize = 0;
            right.Controls.Add(backButton);
            // Rebuilds the workstation, which disposes any heartbeat timer, then registers again,
            // so a single new timer is started on success.
            backButton.Click += async delegate
            {
                BuildWorkstation();
                await InitializeDeviceAsync();
            };

            // The avatar shows the profile name's first letter in uppercase, or "S" when the name
            // is blank.
            var avatar = new Label
            {
                Text = string.IsNullOrWhiteSpace(_profile.Name) ? "S" : _profile.Name.Substring(0, 1).ToUpperInvariant(),
                ForeColor = Color.White,
                BackColor = _profile.AccentColor,
                Font = new Font("Segoe UI", 19, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(55, 48),
                Size = new Size(56, 56)
            };
            left.Controls.Add(avatar);
            if (!string.IsNullOrWhiteSpace(_profile.LogoPath))
            {
                try
                {
                    var logo = new PictureBox { Image = Image.FromFile(_profile.LogoPath), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Location = new Point(55, 48), Size = new Size(125, 56) };
                    // The avatar is hidden only when the logo loads; if loading throws, the avatar
                    // stays.
                    left.Controls.Add(logo); logo.BringToFront(); avatar.Visible = false;
                }
                catch { }
            }
            var brand = new Label
            {
                Text = _profile.Name,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Location = new Point(string.IsNullOrWhiteSpace(_profile.LogoPath)?128:195, 52),
                AutoSize = true
            };
            left.Controls.Add(brand);
            var subtitle = new Label
            {
                Text = _profile.SupportText.ToUpperInvariant(),
                ForeColor = _profile.AccentColor,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                Location = new Point(string.IsNullOrWhiteSpace(_profile.LogoPath)?130:197, 80),
                AutoSize = true
            };
            left.Controls.Add(subtitle);

            var kicker = new Label
            {
                Text = "—   SUPORTE INTELIGENTE",
                ForeColor = _profile.AccentColor,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Location = new Point(55, 185),
                AutoSize = true
            };
            left.Controls.Add(kicker);
            var hero = new Label
            {
                Text = "Resolva hoje.",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 34, FontStyle.Bold),
                Location = new Point(51, 220),
                AutoSize = true
            };
            left.Controls.Add(hero);
            var heroAccent = new Label
            {
                Text = "Trabalhe melhor amanhã.",
                ForeColor = _profile.AccentColor,
                Font = new Font("Segoe UI", 32, FontStyle.Bold),
                Location = new Point(51, 275),
                AutoSize = true
            };
            left.Controls.Add(heroAccent);
            var copy = new Label
            {
                Text = "Chamados, acompanhamento e informações da sua máquina reunidos em um só lugar.",
                ForeColor = Color.FromArgb(184, 195, 190),
                Font = new Font("Segoe UI", 11),
                Location = new Point(55, 355),
                Size = new Size(455, 56)
            };
            left.Controls.Add(copy);
            AddFeature(left, "01", "Dados\nprotegidos", 55);
            AddFeature(left, "02", "Rotina\nsimplificada", 220);
            AddFeature(left, "03", "Atendimento\nrastreável", 385);
            var bottom = new Label
            {
                Text = "Suporte de tecnologia em um só lugar",
                ForeColor = Color.FromArgb(115, 132, 123),
                Font = new Font("Segoe UI", 8),
                Location = new Point(55, 655),
                AutoSize = true
            };
            left.Controls.Add(bottom);

            var card = new Panel
            {
                Width = 430,
                Height = 535,
                BackColor = right.BackColor
            };
            right.Controls.Add(card);
            // Keeps the card centred with a 38-pixel minimum margin. For example, a 900-pixel-wide
            // panel puts the 430-pixel card at left 235, and anything narrower than 506 pixels
            // keeps it at 38.
            right.Resize += delegate
            {
                card.Left = Math.Max(38, (right.ClientSize.Width - card.Width) / 2);
                card.Top = Math.Max(38, (right.ClientSize.Height - card.Height) / 2);
            };
            // Placed once now as well, since the handler only runs when the panel is resized.
            card.Left = Math.Max(38, (right.ClientSize.Width - card.Width) / 2);
            card.Top = Math.Max(38, (right.ClientSize.Height - card.Height) / 2);

            var secure = new Label { Text = "●", ForeColor = _profile.AccentColor, Font = new Font("Segoe UI", 10, FontStyle.Bold), Location = new Point(4, 4), AutoSize = true };
            card.Controls.Add(secure);
            var secureText = new Label
            {
                Text = "Sistema disponível",
                ForeColor = Color.FromArgb(104, 116, 110),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(24, 7),
                AutoSize = true
            };
            card.Controls.Add(secureText);
            var area = new Label
            {
                Text = "ÁREA SEGURA",
                ForeColor = _profile.AccentColor,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(4, 70),
                AutoSize = true
            };
            card.Controls.Add(area);
            var heading = new Label
            {
                Text = "Bem-vindo de volta",
                ForeColor = Color.FromArgb(23, 35, 29),
                Font = new Font("Segoe UI", 27, FontStyle.Bold),
                Location = new Point(0, 98),
                AutoSize = true
            };
            card.Controls.Add(heading);
            var sub = new Label
            {
                Text = "Entre com o acesso fornecido para sua empresa.",
                ForeColor = Color.FromArgb(107, 117, 111),
                Location = new Point(4, 153),
                AutoSize = true
            };
            card.Controls.Add(sub);

            var userLabel = FieldLabel("Usuário", 205);
            var user = FieldBox(230, false);
            var passwordLabel = FieldLabel("Senha", 300);
            var password = FieldBox(325, true);
            var login = new Button
            {
                Text = "Entrar no suporte                         →",
                Location = new Point(4, 410),
                Size = new Size(415, 55),
                FlatStyle = FlatStyle.Flat,
                BackColor = _profile.AccentColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            login.FlatAppearance.BorderSize = 0;
            card.Controls.Add(userLabel);
            card.Controls.Add(user);
            card.Controls.Add(passwordLabel);
            card.Controls.Add(password);
            card.Controls.Add(login);
            // Enter in either field presses the login button.
            AcceptButton = login;

            // The user name is trimmed but the password is sent as typed.
            login.Click += async delegate
            {
                if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrWhiteSpace(password.Text))
                {
                    MessageBox.Show("Informe usuário e senha.", "Acesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                login.Enabled = false;
                login.Text = "Verificando acesso...";
                try
                {
                    var result = await _api.LoginAsync(user.Text.Trim(), password.Text);
                    // Branding and categories are applied before BuildShell, so the shell uses the
                    // updated name and colours, and ShowNewTicket uses the new categories.
                    ApplyLoginResult(result);
                    password.Clear();
                    BuildShell();
                    // ShowSummary needs _content and _pageTitle, which BuildShell has just
                    // created.
                    ShowSummary();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Não foi possível entrar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    login.Enabled = true;
                    login.Text = "Entrar no suporte                         →";
                }
            };
        }

        /// <summary>
        /// Adds a numbered badge with its caption to the right at a fixed height (badge at 470,
        /// text at 465, 30 pixels to the right). Only the left position varies between calls.
        /// </summary>
        private static void AddFeature(Panel parent, string number, string text, int left)
        {
            var badge = new Label
            {
                Text = number,
                ForeColor = Color.FromArgb(177, 204, 119),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Location = new Point(left, 470),
                AutoSize = true
            };
            var label = new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(220, 226, 222),
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(left + 30, 465),
                Size = new Size(105, 42)
            };
            parent.Controls.Add(badge);
            parent.Controls.Add(label);
        }

        /// <summary>
        /// Label for the login card; left 4 lines it up with the card's other controls.
        /// </summary>
        private static Label FieldLabel(string text, int top)
        {
            return new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(56, 70, 88),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(4, top),
                AutoSize = true
            };
        }

        /// <summary>
        /// Login card text box, 415 pixels wide to match the login button. password masks input
        /// with the system password character.
        /// </summary>
        private static TextBox FieldBox(int top, bool password)
        {
            return new TextBox
            {
                Location = new Point(4, top),
                Size = new Size(415, 34),
                Font = new Font("Segoe UI", 11),
                UseSystemPasswordChar = password,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Applies a login response to shared state: "marca" updates the profile branding,
        /// "categorias" replaces _categories, and the window title is reset from the profile name.
        /// A missing or non-array "categorias" leaves the list empty, and an entry without "id" or
        /// "nome" throws to the login handler.
        /// </summary>
        private void ApplyLoginResult(Dictionary<string, object> result)
        {
            object rawBrand;
            Dictionary<string, object> brand = null;
            if (result.TryGetValue("marca", out rawBrand))
            {
                brand = rawBrand as Dictionary<string, object>;
                // Called even when "marca" is present but not a dictionary; brand is then null,
                // and the logo step below is skipped.
                _profile.ApplyRemoteBrand(brand);
            }
            _categories.Clear();
            object rawCategories;
            object[] categories = result.TryGetValue("categorias", out rawCategories)
                ? rawCategories as object[]
                : null;
            if (categories != null)
            {
                foreach (object raw in categories)
                {
                    Dictionary<string, object> category = raw as Dictionary<string, object>;
                    if (category != null)
                    {
                        _categories.Add(new CategoryItem(Convert.ToInt32(category["id"]), Convert.ToString(category["nome"])));
                    }
                }
            }
            Text = _profile.Name + " - Central de Suporte";

            if (brand != null)
            {
                string logoUrl = ClientProfile.GetText(brand, "logo_url", string.Empty);
                if (!string.IsNullOrWhiteSpace(logoUrl))
                {
                    // Not awaited: the download runs while the login handler goes on to build the
                    // shell.
                    DownloadRemoteLogoAsync(logoUrl);
                }
            }
        }

        /// <summary>
        /// Downloads an image and puts a copy on the sidebar logo. Every failure (network, bad
        /// image) is swallowed and leaves the logo as it was.
        /// </summary>
        private async void DownloadRemoteLogoAsync(string url)
        {
            try
            {
                using (var http = new HttpClient())
                using (var stream = new MemoryStream(await http.GetByteArrayAsync(url)))
                {
                    // The image is read after the download completes, so it goes to whichever logo
                    // BuildShell last created; while _logo is null nothing is shown.
                    using (Image image = Image.FromStream(stream))
                    if (_logo != null)
                    {
                        // Copying into a new Bitmap lets the decoded image and its stream be
                        // disposed, because an image from Image.FromStream needs its stream kept
                        // open.
                        _logo.Image = new Bitmap(image);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the logged-in layout: a sidebar with logo, name and three navigation buttons, a
        /// header with page title and machine/user line, and a content panel that the Show methods
        /// fill. Callers must run ShowSummary or another Show method afterwards to fill the
        /// content.
        /// </summary>
        private void BuildShell()
        {
            Controls.Clear();
            // The login button was the AcceptButton; clearing it stops Enter from pressing a
            // control that is no longer shown.
            AcceptButton = null;
            _sidebar = new Panel
            {
                Dock = DockStyle.Left,
                Width = 265,
                BackColor = _profile.PrimaryColor
            };
            Controls.Add(_sidebar);
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 78,
                BackColor = Color.White
            };
            _content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 247, 251),
                Padding = new Padding(30)
            };
            Controls.Add(_content);
            // Docking runs from the back of the z-order to the front, so with the content panel in
            // front of the header, the sidebar fills the left, the header the top, and the content
            // panel the rest.
            Controls.Add(header);
            header.BringToFront();
            _content.BringToFront();

            _logo = new PictureBox
            {
                Location = new Point(24, 27),
                Size = new Size(70, 54),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // A missing or unreadable logo file leaves the box empty; DownloadRemoteLogoAsync may
            // fill it later.
            if (!string.IsNullOrWhiteSpace(_profile.LogoPath))
            {
                try { _logo.Image = Image.FromFile(_profile.LogoPath); }
                catch { }
            }
            _sidebar.Controls.Add(_logo);
            _brandName = new Label
            {
                Text = _profile.Name,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Location = new Point(24, 93),
                Size = new Size(215, 55)
            };
            _sidebar.Controls.Add(_brandName);
            var support = new Label
            {
                Text = _profile.SupportText.ToUpperInvariant(),
                ForeColor = Color.FromArgb(170, 192, 216),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                Location = new Point(26, 145),
                AutoSize = true
            };
            _sidebar.Controls.Add(support);

            _summaryButton = NavButton("Resumo", 205);
            _newTicketButton = NavButton("Abrir chamado", 259);
            _ticketsButton = NavButton("Meus chamados", 313);
            _sidebar.Controls.Add(_summaryButton);
            _sidebar.Controls.Add(_newTicketButton);
            _sidebar.Controls.Add(_ticketsButton);

            _pageTitle = new Label
            {
                Text = "Resumo",
                ForeColor = Color.FromArgb(23, 34, 53),
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                Location = new Point(28, 22),
                AutoSize = true
            };
            header.Controls.Add(_pageTitle);
            var userLabel = new Label
            {
                Text = _machine.ComputerName + "  ·  " + _machine.UserName,
                ForeColor = Color.FromArgb(106, 119, 137),
                Location = new Point(30, 51),
                AutoSize = true
            };
            header.Controls.Add(userLabel);

            // Each button rebuilds its page from scratch; the ticket list reloads from the server
            // on every click.
            _summaryButton.Click += delegate { ShowSummary(); };
            _newTicketButton.Click += delegate { ShowNewTicket(); };
            _ticketsButton.Click += async delegate { await ShowTicketsAsync(); };
        }

        /// <summary>
        /// Builds a sidebar button whose hover colour is the primary colour lightened by 12 per
        /// channel, capped at 255. For example, (13, 35, 60) becomes (25, 47, 72), and a channel of
        /// 250 becomes 255.
        /// </summary>
        private Button NavButton(string text, int top)
        {
            var button = new Button
            {
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(18, top),
                Size = new Size(229, 44),
                Padding = new Padding(13, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(215, 225, 237),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(Math.Min(255, _profile.PrimaryColor.R + 12), Math.Min(255, _profile.PrimaryColor.G + 12), Math.Min(255, _profile.PrimaryColor.B + 12));
            return button;
        }

        /// <summary>
        /// Sets the header title and empties the content panel. It needs BuildShell to have run
        /// first.
        /// </summary>
        private void ClearContent(string title)
        {
            _pageTitle.Text = title;
            _content.Controls.Clear();
        }

        /// <summary>
        /// Shows the machine summary text, the same text that ShowNewTicket attaches to tickets.
        /// </summary>
        private void ShowSummary()
        {
            ClearContent("Resumo da máquina");
            var info = new Label
            {
                Text = "Estas informações serão anexadas automaticamente aos chamados abertos neste computador.",
                ForeColor = Color.FromArgb(103, 116, 134),
                Location = new Point(5, 5),
                AutoSize = true
            };
            _content.Controls.Add(info);
            var box = new TextBox
            {
                Text = _machine.ToSummary(),
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(42, 55, 73),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10),
                Location = new Point(5, 42),
                Size = new Size(Math.Max(600, _content.ClientSize.Width - 15), Math.Max(370, _content.ClientSize.Height - 60)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _content.Controls.Add(box);
        }

        /// <summary>
        /// Builds the logged-in ticket form. The request includes the computer name and, when the
        /// box is checked, the machine summary. On success it shows the ticket list.
        /// </summary>
        private void ShowNewTicket()
        {
            ClearContent("Abrir chamado");
            // The width is clamped to 600–760. A 900-pixel panel gives 760; a 700-pixel panel
            // gives 680, so the category box is 332 wide and the priority box sits at 345 with
            // width 340, ending at 685 in line with the text fields.
            int width = Math.Min(760, Math.Max(600, _content.ClientSize.Width - 20));
            var titleLabel = FormLabel("Título do chamado", 8);
            var title = FormTextBox(31, width);
            var categoryLabel = FormLabel("Categoria", 82);
            var category = new ComboBox
            {
                Location = new Point(5, 105),
                Size = new Size(width / 2 - 8, 30),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // "Selecione" with id 0 comes first, so an untouched selection sends category 0.
            category.Items.Add(new CategoryItem(0, "Selecione"));
            foreach (CategoryItem item in _categories)
            {
                category.Items.Add(item);
            }
            category.SelectedIndex = 0;
            var priorityLabel = FormLabel("Prioridade", 82);
            priorityLabel.Left = width / 2 + 5;
            var priority = new ComboBox
            {
                Location = new Point(width / 2 + 5, 105),
                Size = new Size(width / 2, 30),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            priority.Items.AddRange(new object[] { "BAIXA", "MEDIA", "ALTA", "CRITICA" });
            priority.SelectedItem = "MEDIA";
            var describeLabel = FormLabel("Descrição", 155);
            var description = new TextBox
            {
                Location = new Point(5, 178),
                Size = new Size(width, 190),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 10),
                BorderStyle = BorderStyle.FixedSingle
            };
            var attachMachine = new CheckBox
            {
                Text = "Anexar informações desta máquina",
                Checked = true,
                Location = new Point(5, 386),
                AutoSize = true,
                ForeColor = Color.FromArgb(81, 95, 113)
            };
            var submit = new Button
            {
                Text = "Abrir chamado",
                Location = new Point(5, 425),
                Size = new Size(180, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = _profile.AccentColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            submit.FlatAppearance.BorderSize = 0;
            _content.Controls.Add(titleLabel);
            _content.Controls.Add(title);
            _content.Controls.Add(categoryLabel);
            _content.Controls.Add(category);
            _content.Controls.Add(priorityLabel);
            _content.Controls.Add(priority);
            _content.Controls.Add(describeLabel);
            _content.Controls.Add(description);
            _content.Controls.Add(attachMachine);
            _content.Controls.Add(submit);

            // Title and description are required. The button is disabled during the request to
            // block duplicates.
            submit.Click += async delegate
            {
                if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(description.Text))
                {
                    MessageBox.Show("Informe título e descrição.", "Chamado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                submit.Enabled = false;
                submit.Text = "Enviando...";
                try
                {
                    var selected = category.SelectedItem as CategoryItem;
                    var response = await _api.CreateTicketAsync(
                        title.Text.Trim(),
                        description.Text.Trim(),
                        Convert.ToString(priority.SelectedItem),
                        selected == null ? 0 : selected.Id,
                        _machine.ComputerName,
                        attachMachine.Checked ? _machine.ToSummary() : string.Empty);
                    string protocol = ClientProfile.GetText(response, "protocolo", string.Empty);
                    MessageBox.Show("Chamado aberto com sucesso.\n\nProtocolo: " + protocol, "Tudo certo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The list replaces this form, so the entered fields are not kept after a
                    // successful submit.
                    await ShowTicketsAsync();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Não foi possível abrir o chamado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    submit.Enabled = true;
                    submit.Text = "Abrir chamado";
                }
            };
        }

        /// <summary>
        /// Shows a loading label, then fetches the user's tickets and lists them in a read-only
        /// grid. On failure the label shows the error in red and no grid is added.
        /// </summary>
        private async System.Threading.Tasks.Task ShowTicketsAsync()
        {
            ClearContent("Meus chamados");
            var loading = new Label
            {
                Text = "Carregando chamados...",
                ForeColor = Color.FromArgb(103, 116, 134),
                Location = new Point(5, 8),
                AutoSize = true
            };
            _content.Controls.Add(loading);
            try
            {
                object rawList;
                // A missing "chamados" key gives an empty array; a value that is not an array
                // gives null, which the checks below treat as no tickets.
                object[] tickets = (await _api.ListTicketsAsync()).TryGetValue("chamados", out rawList)
                    ? rawList as object[]
                    : new object[0];
                var grid = new DataGridView
                {
                    Location = new Point(5, 40),
                    Size = new Size(Math.Max(650, _content.ClientSize.Width - 15), Math.Max(390, _content.ClientSize.Height - 55)),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    BackgroundColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect
                };
                grid.Columns.Add("protocolo", "Protocolo");
                grid.Columns.Add("titulo", "Título");
                grid.Columns.Add("categoria", "Categoria");
                grid.Columns.Add("prioridade", "Prioridade");
                grid.Columns.Add("status", "Status");
                grid.Columns.Add("created_at", "Abertura");
                // The fill weights add up to 580, so the title column gets about 28% of the width
                // and the priority column about 12%.
                grid.Columns[0].FillWeight = 75;
                grid.Columns[1].FillWeight = 160;
                grid.Columns[2].FillWeight = 95;
                grid.Columns[3].FillWeight = 70;
                grid.Columns[4].FillWeight = 90;
                grid.Columns[5].FillWeight = 90;
                if (tickets != null)
                {
                    foreach (object raw in tickets)
                    {
                        Dictionary<string, object> ticket = raw as Dictionary<string, object>;
                        if (ticket != null)
                        {
                            grid.Rows.Add(
                                ClientProfile.GetText(ticket, "protocolo", ""),
                                ClientProfile.GetText(ticket, "titulo", ""),
                                ClientProfile.GetText(ticket, "categoria", ""),
                                ClientProfile.GetText(ticket, "prioridade", ""),
                                ClientProfile.GetText(ticket, "status", "").Replace("_", " "),
                                ClientProfile.GetText(ticket, "created_at", ""));
                        }
                    }
                }
                _content.Controls.Add(grid);
                // The same label that said "loading" now shows the count, or the empty message
                // when there are no tickets.
                loading.Text = tickets != null && tickets.Length > 0
                    ? tickets.Length + " chamados encontrados."
                    : "Nenhum chamado aberto ainda.";
            }
            catch (Exception exception)
            {
                loading.Text = exception.Message;
                loading.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// Bold field label at left 5, shared by the workstation form and the logged-in ticket
        /// form.
        /// </summary>
        private static Label FormLabel(string text, int top)
        {
            return new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(61, 75, 93),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(5, top),
                AutoSize = true
            };
        }

        /// <summary>
        /// Single-line field at left 5 with a caller-chosen width, shared by both ticket forms.
        /// </summary>
        private static TextBox FormTextBox(int top, int width)
        {
            return new TextBox
            {
                Location = new Point(5, top),
                Size = new Size(width, 31),
                Font = new Font("Segoe UI", 10),
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Only a close by the user (title-bar X, Alt+F4) is cancelled and turned into a hide.
        /// Application.Exit, Windows shutdown and other close reasons still close the form.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray.ShowBalloonTip(1500, "Central de Suporte", "O aplicativo continua disponível próximo ao relógio.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Show goes through SetVisibleCore, which by now has a handle and just makes the window
        /// visible; it then restores a minimized window and brings it to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The icon is hidden before disposal so it leaves the notification area right
                // away.
                _tray.Visible = false;
                _tray.Dispose();
                _api.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Combo box entry pairing a server category id with its name; id 0 marks "no category"
        /// entries.
        /// </summary>
        private sealed class CategoryItem
        {
            public int Id { get; private set; }
            public string Name { get; private set; }

            public CategoryItem(int id, string name)
            {
                Id = id;
                Name = name;
            }

            /// <summary>
            /// ComboBox shows an item's ToString(), so the list displays the name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
