using System.IO;
using System.Web.Script.Serialization;

namespace GoldRemote
{
    class Config
    {
        public string Title { get; set; }
        // SHA-256 of the unattended password, lowercase hex; null means attended access only.
        public string HashU { get; set; }
        public bool ShowPassword { get; set; } = true;
        public string Server { get; set; } = "localhost:5950";

        /// <summary>
        /// A missing file gives the defaults, so a fresh machine still starts.
        /// </summary>
        public static Config Load(string file)
        {
            if (!File.Exists(file)) return new Config();
            return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(file));
        }
    }
}
