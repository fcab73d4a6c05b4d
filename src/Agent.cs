using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GoldRemote
{
    // ------------------------------------------------------------------ //
    //  Agente — mantém a conexão com o servidor de acesso remoto
    // ------------------------------------------------------------------ //
    static class Agent
    {
        public static volatile string DeviceId = "—";
        public static volatile string Company;
        public static volatile string AttendedPw;
        public static readonly List<string> Log = new List<string>();

        static Config cfg;
        static StreamWriter tx;
        // Technicians accepted and still connected; also the lock for tx.
        static readonly List<string> viewers = new List<string>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static int ActiveViewers { get { lock (viewers) return viewers.Count; } }

        public static void Start(Config c)
        {
            cfg = c;
            NewAttendedPassword();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public static void Note(string text)
        {
            lock (Log) Log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
        }

        public static void NewAttendedPassword()
        {
            byte[] b = new byte[4];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            AttendedPw = (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6");
        }

        public static void EndAll()
        {
            lock (viewers)
            {
                foreach (string v in viewers) Send(new { op = "kick", viewer = v });
                viewers.Clear();
            }
        }

        static void Loop()
        {
            while (true)
            {
                try
                {
                    int i = cfg.Server.LastIndexOf(':');
                    using (TcpClient c = new TcpClient(cfg.Server.Substring(0, i), int.Parse(cfg.Server.Substring(i + 1))))
                    {
                        StreamReader rx = new StreamReader(c.GetStream(), Encoding.UTF8);
                        lock (viewers)
                        {
                            tx = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                            Send(new { op = "hello", machine = Environment.MachineName });
                        }
                        string line;
                        while ((line = rx.ReadLine()) != null) Handle(json.Deserialize<Dictionary<string, object>>(line));
                    }
                    Note("conexão com o servidor encerrada.");
                }
                catch (Exception e) { Note("falha na conexão com o servidor: " + e.Message); }
                // Technicians reach this computer only through the server, so they are gone with it.
                lock (viewers) { tx = null; viewers.Clear(); }
                DeviceId = "—";
                Thread.Sleep(3000);
            }
        }

        static void Handle(Dictionary<string, object> m)
        {
            string op = m["op"] as string;
            if (op == "id")
            {
                Company = m.ContainsKey("company") ? m["company"] as string : null;
                DeviceId = m["id"] as string;
                Note("conectado ao servidor, ID " + DeviceId + ".");
                return;
            }
            string v = m["viewer"] as string;
            lock (viewers)
            {
                if (op == "view")
                {
                    string pw = (m.ContainsKey("pw") ? m["pw"] as string : null) ?? "";
                    bool ok = cfg.HashU != null ? string.Equals(Hash(pw), cfg.HashU, StringComparison.OrdinalIgnoreCase) : pw == AttendedPw;
                    Send(new { op = ok ? "accept" : "reject", viewer = v });
                    if (!ok) { Note("senha incorreta: acesso de " + v + " recusado."); return; }
                    viewers.Add(v);
                    Note("técnico " + v + " conectado.");
                    if (cfg.HashU == null) NewAttendedPassword();
                }
                else if (op == "bye" && viewers.Remove(v)) Note("técnico " + v + " saiu.");
            }
        }

        static string Hash(string pw)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(pw))).Replace("-", "").ToLowerInvariant();
        }

        static void Send(object msg)
        {
            // Callers hold the viewers lock, so lines from the window and the agent thread don't mix.
            try { if (tx != null) tx.WriteLine(json.Serialize(msg)); } catch {}
        }
    }
}
