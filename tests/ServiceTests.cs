using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using static GoldRemote.Tests.AgentTests;

namespace GoldRemote.Tests
{
    // These run with stubs/env in place: sc.exe on PATH and the kernel32 and advapi32 stand-ins loaded.
    public class ServiceTests
    {
        static bool Gone(int pid) { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }

        static int InstalledWorker()
        {
            foreach (string d in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(d + "/cmdline").EndsWith(Installer.Dest() + "\0--worker\0")) return int.Parse(Path.GetFileName(d)); } catch {}
            return 0;
        }

        [Fact]
        public void InstallCreatesAndStartsTheServiceAndUninstallRemovesIt()
        {
            string record = Path.Combine(Path.GetTempPath(), "sc-services", Installer.SVC);
            Installer.Install();
            Assert.True(File.Exists(Installer.Dest()));
            Assert.Equal("\"" + Installer.Dest() + "\" --service", File.ReadAllText(record).Trim());
            Until(() => File.Exists(record + ".lock"));
            int service = int.Parse(File.ReadAllText(record + ".lock").Trim());
            Until(() => InstalledWorker() != 0);
            int worker = InstalledWorker();

            Installer.Uninstall();
            Assert.False(File.Exists(record));
            Until(() => Gone(service) && Gone(worker));
        }

        [Fact]
        public void ServiceKeepsAWorkerRunningAndEndsItOnStop()
        {
            File.Copy(typeof(Installer).Assembly.Location, Installer.Dest(), true);
            ServiceHost host = new ServiceHost();
            FieldInfo pid = typeof(ServiceHost).GetField("workerPid", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int> worker = () => (int)pid.GetValue(host);
            typeof(ServiceHost).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, new object[] { new string[0] });
            Until(() => worker() != 0);
            int first = worker();
            Assert.Contains("--worker", File.ReadAllText("/proc/" + first + "/cmdline"));

            // A worker ended from outside is replaced on the next poll.
            Process.GetProcessById(first).Kill();
            Until(() => worker() != first && worker() != 0);
            int second = worker();
            typeof(ServiceHost).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, null);
            Until(() => Gone(first) && Gone(second));
        }
    }
}
