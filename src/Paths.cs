using System;
using System.IO;

namespace GoldRemote
{
    static class Paths
    {
        /// <summary>
        /// One folder for every user and the service, so the installed copy finds the settings.
        /// </summary>
        public static string Data()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GoldRemote");
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
