using System;
using System.IO;

namespace MesureWifi
{
    /// <summary>Réglages de l'appli, gardés dans un petit fichier clé=valeur du profil.</summary>
    public sealed class Config
    {
        public string SpeedServer = "https://speed.cloudflare.com";
        public string PingHost = "1.1.1.1";

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MesureWifi", "reglages.txt"); }
        }

        /// <summary>The saved settings, or the defaults where the file has none.</summary>
        public static Config Load()
        {
            var c = new Config();
            if (!File.Exists(FilePath)) return c;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "SpeedServer") c.SpeedServer = value;
                else if (key == "PingHost") c.PingHost = value;
            }
            return c;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[] { "SpeedServer=" + SpeedServer, "PingHost=" + PingHost });
        }
    }

    public static class Api
    {
        /// <summary>Loaded once, at first use.</summary>
        public static readonly Config Cfg = Config.Load();
    }
}
