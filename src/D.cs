using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
using System.IO.Compression;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Reflection;

namespace GoldRemote
{
    // ------------------------------------------------------------------ //
    //  Janela principal — mostra o ID e a senha, igual TeamViewer
    // ------------------------------------------------------------------ //
    class MainForm : Form
    {
        readonly Config cfg;
        Label lblStatus, lblId, lblPw, lblPwCaption, lblViewers, lblCompany;
        Button btnNewPw, btnEnd, btnCopy, btnInstall;
        ListBox log;
        Panel banner, installBar;
        System.Windows.Forms.Timer timer;

        public MainForm(Config c)
        {
            cfg = c;
            Text = (c.Title ?? "GoldRemote") + " — Acesso Remoto";
            // If the icon cannot be read the default form icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            Width = 420; Height = 540; StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            BackColor = Color.FromArgb(17, 20, 28);
            Font = new Font("Segoe UI", 9.5f);

            var title = new Label { Text = c.Title ?? "GoldRemote", ForeColor = Color.FromArgb(240, 200, 90),
                Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = false, Height = 44,
                Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter };

            lblCompany = new Label { Dock = DockStyle.Top, Height = 20, ForeColor = Color.FromArgb(150, 160, 175),
                TextAlign = ContentAlignment.MiddleCenter, Text = "" };

            lblStatus = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = Color.FromArgb(120, 200, 140),
                TextAlign = ContentAlignment.MiddleCenter, Text = "Conectando…" };

            banner = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Color.FromArgb(180, 60, 60) };
            lblViewers = new Label { Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            banner.Controls.Add(lblViewers);

            var card = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Color.FromArgb(24, 28, 38),
                Padding = new Padding(16) };

            var l1 = new Label { Text = "ID deste computador", ForeColor = Color.FromArgb(150, 160, 175), Dock = DockStyle.Top, Height = 20 };
            lblId = new Label { Text = "—", ForeColor = Color.White, Font = new Font("Consolas", 26, FontStyle.Bold),
                Dock = DockStyle.Top, Height = 46 };
            lblPwCaption = new Label { Text = "Senha (muda a cada acesso)", ForeColor = Color.FromArgb(150, 160, 175), Dock = DockStyle.Top, Height = 20 };
            lblPw = new Label { Text = "—", ForeColor = Color.FromArgb(240, 200, 90), Font = new Font("Consolas", 26, FontStyle.Bold),
                Dock = DockStyle.Top, Height = 46 };
            // Added bottom to top for the same docking reason, giving caption, ID, caption,
            // password from the top.
            card.Controls.Add(lblPw); card.Controls.Add(lblPwCaption); card.Controls.Add(lblId); card.Controls.Add(l1);

            var bar = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(16, 4, 16, 4) };
            btnCopy = MkBtn("Copiar ID", 0); btnCopy.Click += (s,e)=>{ try{ Clipboard.SetText(Agent.DeviceId);}catch{} };
            btnNewPw = MkBtn("Nova senha", 100); btnNewPw.Click += (s,e)=>{ Agent.NewAttendedPassword(); Sync(); };
            btnEnd = MkBtn("Encerrar acessos", 210); btnEnd.Width = 130; btnEnd.Click += (s,e)=> EndAll();
            bar.Controls.Add(btnCopy); bar.Controls.Add(btnNewPw); bar.Controls.Add(btnEnd);

            log = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 14, 20), ForeColor = Color.FromArgb(150, 160, 175),
                BorderStyle = BorderStyle.None, Font = new Font("Consolas", 8.5f) };

            installBar = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(16, 2, 16, 8), Visible = false };
            btnInstall = new Button { Dock = DockStyle.Fill, Text = "⬇  Instalar nesta máquina (inicia com o Windows)",
                FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(48, 110, 70) };
            btnInstall.FlatAppearance.BorderSize = 0; btnInstall.Click += (s,e)=> DoInstall();
            installBar.Controls.Add(btnInstall);

            // Top-docked controls added later sit above those added earlier, so title ends up at
            // the top; log is added first so its Fill takes the space left over.
            Controls.Add(log); Controls.Add(installBar); Controls.Add(bar); Controls.Add(card);
            Controls.Add(banner); Controls.Add(lblStatus); Controls.Add(lblCompany); Controls.Add(title);

            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s,e) => Sync();
            timer.Start();
        }

        /// <summary>
        /// The 16 added to x matches the bar's left padding.
        /// </summary>
        Button MkBtn(string t, int x) { return new Button { Text = t, Left = x + 16, Top = 6, Width = 90, Height = 28,
            FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(40, 46, 60) }; }

        /// <summary>
        /// The password is replaced after ending sessions so technicians who were disconnected
        /// cannot reconnect with the old one.
        /// </summary>
        void EndAll() { Agent.EndAll(); Agent.NewAttendedPassword(); Agent.Note("acessos encerrados pelo usuário."); Sync(); }

        void DoInstall()
        {
            if (Installer.IsInstalled()) { MessageBox.Show(this, "O GoldRemote já está instalado nesta máquina.", "GoldRemote"); return; }
            if (MessageBox.Show(this, "Instalar o GoldRemote nesta máquina?\n\nEle passa a iniciar sozinho com o Windows e fica disponível para acesso mesmo com a tela bloqueada ou sem ninguém logado. O Windows vai pedir permissão de administrador.",
                "Instalar GoldRemote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The install runs in the elevated copy and this window does not wait for it; Sync
            // checks IsInstalled every second and hides the install bar once the service exists.
            Installer.RelaunchElevated("--install-service");
            Agent.Note("instalação nesta máquina solicitada (confirme o aviso do Windows).");
        }

        public void Sync()
        {
            // "—" and null both mean no ID has come from the server yet.
            bool up = Agent.DeviceId != "—" && Agent.DeviceId != null;
            lblStatus.Text = up ? "● Pronto para receber acesso" : "Conectando ao servidor…";
            lblStatus.ForeColor = up ? Color.FromArgb(120, 200, 140) : Color.FromArgb(200, 170, 90);
            lblCompany.Text = Agent.Company != null ? ("Licenciado para " + Agent.Company) : (up ? "Modo público (sem licença)" : "");
            lblId.Text = FormatId(Agent.DeviceId);

            // A non-null HashU means unattended access, so the password is masked and cannot be
            // regenerated from here.
            if (cfg.HashU != null)
            {
                lblPwCaption.Text = "Acesso sem supervisão ativo";
                lblPw.Text = "●●●●●●";
                btnNewPw.Enabled = false;
            }
            else if (!cfg.ShowPassword)
            {
                lblPwCaption.Text = "Senha enviada pelo responsável";
                lblPw.Text = "●●●●●●";
            }
            else
            {
                lblPwCaption.Text = "Senha (muda a cada acesso)";
                lblPw.Text = Agent.AttendedPw ?? "—";
            }

            bool need = up && !Installer.IsInstalled();
            // Visibility is only set when it changes, so the layout is not redone on every
            // one-second tick.
            if (installBar.Visible != need) installBar.Visible = need;

            int n = Agent.ActiveViewers;
            // A height of 0 hides the warning banner while it keeps its docking slot.
            banner.Height = n > 0 ? 34 : 0;
            lblViewers.Text = n > 0 ? ("🔴  " + n + " técnico(s) acessando este computador agora") : "";

            // Agent.Log is shared with other threads, so it is locked while copied; the list is
            // only rebuilt when its count changes, then scrolled to the newest entry.
            lock (Agent.Log)
            {
                if (log.Items.Count != Agent.Log.Count)
                {
                    log.Items.Clear();
                    foreach (string x in Agent.Log) log.Items.Add(x);
                    if (log.Items.Count > 0) log.TopIndex = log.Items.Count - 1;
                }
            }
        }

        static string FormatId(string id)
        {
            // A 9-character ID is split into groups, for example 123456789 becomes "123 456 789";
            // any other length is shown unchanged.
            if (id == null || id.Length != 9) return id ?? "—";
            return id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user is questioned; shutdown, logoff and other close reasons go
            // through, and choosing No minimizes the window instead.
            if (cfg.HashU != null && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, "Este computador está configurado para acesso sem supervisão. Fechar vai impedir o suporte de acessá-lo.\n\nFechar mesmo assim?",
                    "GoldRemote", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                { e.Cancel = true; WindowState = FormWindowState.Minimized; return; }
            }
            base.OnFormClosing(e);
        }
    }

    class ServiceHost : ServiceBase
    {
        volatile bool running;
        Thread mon;
        int workerPid = 0;
        readonly AutoResetEvent kick = new AutoResetEvent(false);
        uint curSession = 0xFFFFFFFF;

        public ServiceHost()
        {
            ServiceName = "GoldRemote";
            // Without this flag the service controller never calls OnSessionChange and the worker
            // only follows session changes through the 3 second poll.
            CanHandleSessionChangeEvent = true;
            CanStop = true;
            CanShutdown = true;
        }

        public static void Run() { ServiceBase.Run(new ServiceHost()); }

        protected override void OnStart(string[] args)
        {
            running = true;
            mon = new Thread(Loop) { IsBackground = true };
            mon.Start();
        }

        protected override void OnStop()
        {
            running = false;
            // Setting kick lets the loop see running == false at once instead of waiting out the 3
            // second timeout.
            kick.Set();
            KillWorker();
        }

        protected override void OnShutdown()
        {
            running = false;
            KillWorker();
        }

        protected override void OnSessionChange(SessionChangeDescription d)
        {
            // troca de usuário / bloqueio / desbloqueio / logon
            kick.Set();
        }

        void Loop()
        {
            while (running)
            {
                // Any failure is ignored so the monitor thread keeps looping; a failed start is
                // retried on the next pass.
                try { Ensure(); } catch {}
                // Wakes early when kick is set by a session change or a stop, and otherwise polls
                // every 3 seconds, so a worker that exits is restarted within about 3 seconds.
                kick.WaitOne(3000);
            }
        }

        void Ensure()
        {
            uint sid = W.WTSGetActiveConsoleSessionId();
            // Session 0 is the non-interactive services session and 0xFFFFFFFF means no session is
            // attached to the physical console, so in both cases there is no desktop for the
            // worker and any running one is stopped.
            if (sid == 0xFFFFFFFF || sid == 0)
            {
                // sem console (PC fora / console desconectada) — agente fica dormindo
                KillWorker();
                curSession = 0xFFFFFFFF;
                return;
            }

            // A workerPid of 0 means no worker has been started or the last one was killed.
            bool alive = workerPid != 0 && IsAlive(workerPid);
            // A different console session, after a user switch or a new logon, means the old
            // worker lives on a desktop nobody sees, so it is killed and a new one is started in
            // the active session.
            if (sid != curSession) { KillWorker(); curSession = sid; alive = false; }

            if (!alive)
            {
                string exe = Installer.Dest();
                workerPid = W.StartSystemInSession(sid, "\"" + exe + "\" --worker", Path.GetDirectoryName(exe));
            }
        }

        static bool IsAlive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
        }

        void KillWorker()
        {
            if (workerPid != 0)
            {
                try { Process.GetProcessById(workerPid).Kill(); } catch {}
                workerPid = 0;
            }
        }
    }

    // ------------------------------------------------------------------ //
    //  Instalação como serviço
    // ------------------------------------------------------------------ //
    static class Installer
    {
        public const string SVC = "GoldRemote";

        public static string Dest() { return Path.Combine(Paths.Data(), "GoldRemote.exe"); }

        static string Self { get { return Assembly.GetExecutingAssembly().Location; } }

        public static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        public static bool IsInstalled()
        {
            // The ServiceController constructor does not check the service; reading Status throws
            // when no service has that name, so reaching return means it is installed.
            try { using (ServiceController sc = new ServiceController(SVC)) { var s = sc.Status; return true; } }
            catch { return false; }
        }

        public static void RelaunchElevated(string args)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(Self, args);
                // The runas verb only works through the shell; if the user declines the UAC prompt
                // Process.Start throws and nothing happens.
                si.UseShellExecute = true; si.Verb = "runas";
                Process.Start(si);
            }
            catch {}
        }

        public static void Install()
        {
            string dst = Dest();
            // Copying is skipped when already running from the install path, because a file cannot
            // be copied over itself while it is executing.
            try { if (!string.Equals(Self, dst, StringComparison.OrdinalIgnoreCase)) File.Copy(Self, dst, true); } catch {}

            // The service is stopped and deleted before create so a reinstall replaces its
            // settings; on a first install these calls fail and are ignored.
            Sc("stop " + SVC);
            Sc("delete " + SVC);
            // sc.exe needs a space after each "=", and the path is wrapped in escaped quotes so a
            // folder with spaces still works, giving binPath= "\"<dir>\GoldRemote.exe\"
            // --service".
            Sc("create " + SVC + " binPath= \"\\\"" + dst + "\\\" --service\" start= auto obj= LocalSystem DisplayName= \"GoldRemote Acesso Remoto\"");
            Sc("description " + SVC + " \"Permite o acesso remoto autorizado a este computador (GoldRemote).\"");
            // Restarts the service 5000 ms after each of the first three failures; the failure
            // count resets after 60 seconds without one.
            Sc("failure " + SVC + " reset= 60 actions= restart/5000/restart/5000/restart/5000");
            Sc("start " + SVC);
        }

        public static void Uninstall()
        {
            Sc("stop " + SVC);
            Sc("delete " + SVC);
        }

        static void Sc(string args)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo("sc.exe", args);
                si.UseShellExecute = false; si.CreateNoWindow = true; si.WindowStyle = ProcessWindowStyle.Hidden;
                // Each sc.exe call is awaited for up to 10 seconds so stop, delete, create and
                // start run in order.
                Process p = Process.Start(si); p.WaitForExit(10000);
            }
            catch {}
        }
    }
}
