using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Agent is static and the service tests share the data folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoldRemote.Tests
{
    public class AgentTests
    {
        // The test plays the remote-access server; the agent reconnects to it after each drop.
        static readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        static readonly Config cfg = new Config();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static TcpClient conn;
        static StreamReader rx;
        static StreamWriter tx;

        static AgentTests()
        {
            server.Start();
            cfg.Server = "localhost:" + ((IPEndPoint)server.LocalEndpoint).Port;
            Agent.Start(cfg);
        }

        internal static void Until(Func<bool> ok)
        {
            for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
            Assert.True(ok());
        }

        /// <summary>
        /// Drops the agent's current connection, takes its next one and gives it an ID.
        /// </summary>
        static MainForm Connect(string hashU)
        {
            cfg.HashU = hashU;
            if (conn != null) { conn.Close(); Until(() => Agent.DeviceId == "—"); }
            Task<TcpClient> t = server.AcceptTcpClientAsync();
            Assert.True(t.Wait(10000));
            conn = t.Result; conn.ReceiveTimeout = 5000;
            rx = new StreamReader(conn.GetStream()); tx = new StreamWriter(conn.GetStream()) { AutoFlush = true };
            Assert.Equal("hello", Read());
            tx.WriteLine(json.Serialize(new { op = "id", id = "123456789", company = (string)null }));
            Until(() => Agent.DeviceId == "123456789");
            MainForm f = new MainForm(cfg);
            f.Show(); f.Sync();
            return f;
        }

        static string View(string viewer, string pw)
        {
            tx.WriteLine(json.Serialize(new { op = "view", viewer, pw }));
            return Read();
        }

        static string Read() { return (string)json.Deserialize<Dictionary<string, object>>(rx.ReadLine())["op"]; }

        static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }

        static List<string> Texts(Control c) { return All(c).Select(x => x.Text).ToList(); }

        static Control Find(Control c, string text) { return All(c).First(x => x.Text == text); }

        static bool Logged(string end) { lock (Agent.Log) return Agent.Log.Any(l => l.EndsWith(end)); }

        [Fact]
        public void WindowShowsIdAndPasswordAndNewPasswordReplacesIt()
        {
            MainForm f = Connect(null);
            string pw = Agent.AttendedPw;
            Assert.Matches("^[0-9]{6}$", pw);
            Assert.Contains("● Pronto para receber acesso", Texts(f));
            Assert.Contains("123 456 789", Texts(f));
            Assert.Contains(pw, Texts(f));
            ((Button)Find(f, "Nova senha")).PerformClick();
            Assert.NotEqual(pw, Agent.AttendedPw);
            Assert.Contains(Agent.AttendedPw, Texts(f));
        }

        [Fact]
        public void AttendedPasswordAdmitsOnceAndEndAllKicksEveryone()
        {
            MainForm f = Connect(null);
            string pw = Agent.AttendedPw;
            Assert.Equal("reject", View("a", "x" + pw));
            Until(() => Logged("senha incorreta: acesso de a recusado."));
            Assert.Equal("accept", View("a", pw));
            Until(() => Agent.AttendedPw != pw);
            Assert.Equal("reject", View("b", pw));
            Assert.Equal("accept", View("b", Agent.AttendedPw));
            f.Sync();
            Assert.Contains("🔴  2 técnico(s) acessando este computador agora", Texts(f));
            tx.WriteLine(json.Serialize(new { op = "bye", viewer = "a" }));
            Until(() => Agent.ActiveViewers == 1);

            pw = Agent.AttendedPw;
            ((Button)Find(f, "Encerrar acessos")).PerformClick();
            Assert.Equal("kick", Read());
            Assert.Equal(0, Agent.ActiveViewers);
            Assert.NotEqual(pw, Agent.AttendedPw);
            Assert.DoesNotContain(Texts(f), t => t.Contains("técnico(s)"));
            Assert.True(Logged("acessos encerrados pelo usuário."));
        }

        [Fact]
        public void UnattendedAcceptsOnlyThePasswordOfTheHash()
        {
            // SHA-256 of "segredo".
            MainForm f = Connect("a36cac71d1a44a1593a22d98403455bd2d6f737e465c4cf3fcead29381a08335");
            string pw = Agent.AttendedPw;
            Assert.Contains("Acesso sem supervisão ativo", Texts(f));
            Assert.DoesNotContain(pw, Texts(f));
            Assert.False(Find(f, "Nova senha").Enabled);
            Assert.Equal("reject", View("a", pw));
            Assert.Equal("accept", View("b", "segredo"));
            Assert.Equal(1, Agent.ActiveViewers);
            Assert.Equal(pw, Agent.AttendedPw);
        }

        [Fact]
        public void LostServerForgetsTechniciansAndAgentComesBack()
        {
            MainForm f = Connect(null);
            Assert.Equal("accept", View("a", Agent.AttendedPw));
            conn.Close();
            Until(() => Agent.DeviceId == "—");
            Assert.Equal(0, Agent.ActiveViewers);
            f.Sync();
            Assert.Contains("Conectando ao servidor…", Texts(f));
            conn = null;
            Connect(null);
        }

        [Fact]
        public void SettingsFileSetsModesAndMissingFileGivesDefaults()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "{ \"ShowPassword\": false, \"Server\": \"example:1\" }");
            Config c = Config.Load(file);
            File.Delete(file);
            Assert.False(c.ShowPassword);
            Assert.Equal("example:1", c.Server);
            MainForm f = new MainForm(c);
            f.Sync();
            Assert.Contains("Senha enviada pelo responsável", Texts(f));
            c = Config.Load(file);
            Assert.True(c.ShowPassword);
            Assert.Equal("localhost:5950", c.Server);
        }
    }
}
