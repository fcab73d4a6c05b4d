using System;
using System.IO;
using System.Windows.Forms;

namespace GoldRemote
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string a = args.Length > 0 ? args[0] : "";
            if (a == "--service") { ServiceHost.Run(); return; }
            if (a == "--install-service" || a == "--uninstall-service")
            {
                // Only the elevated copy started by RelaunchElevated may change the service.
                if (!Installer.IsAdmin()) return;
                if (a == "--install-service") Installer.Install(); else Installer.Uninstall();
                return;
            }
            // No argument, or --worker when ServiceHost starts it in the console session.
            Config cfg = Config.Load(Path.Combine(Paths.Data(), "config.json"));
            Agent.Start(cfg);
            Application.Run(new MainForm(cfg));
        }
    }
}
