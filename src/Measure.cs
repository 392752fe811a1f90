using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace MesureWifi
{
    /// <summary>Tout ce que "Tester ma connexion" a mesuré.</summary>
    public sealed class TestData
    {
        public Net Net;
        public List<Net> Scan = new List<Net>();
        public Connection Conn;
        public Client Client = new Client();
        public PingStats Gateway, Internet;
        public double Down, Up;
        public string SpeedError = "";
    }

    public sealed class PingStats
    {
        public double Avg, Jitter, Loss;
        public int Replies;

        public static PingStats Of(List<long?> rtts)
        {
            var ok = rtts.Where(r => r.HasValue).Select(r => (double)r.Value).ToList();
            var s = new PingStats { Replies = ok.Count, Loss = rtts.Count == 0 ? 0 : 100.0 * (rtts.Count - ok.Count) / rtts.Count };
            if (ok.Count > 0) s.Avg = ok.Average();
            // Jitter is the mean gap between consecutive replies.
            if (ok.Count > 1) s.Jitter = ok.Zip(ok.Skip(1), (a, b) => Math.Abs(a - b)).Average();
            return s;
        }
    }

    public static class Pinger
    {
        /// <summary>Round trips in ms, null for a lost one; a cancellation returns what was sent so far.</summary>
        public static List<long?> Series(string host, int count, int intervalMs, CancellationToken ct, Action<int, long?> progress)
        {
            var list = new List<long?>();
            using (var ping = new Ping())
                for (int i = 1; i <= count && !ct.IsCancellationRequested; i++)
                {
                    long? rtt = null;
                    try
                    {
                        PingReply r = ping.Send(host, 1000);
                        if (r.Status == IPStatus.Success) rtt = r.RoundtripTime;
                    }
                    catch (PingException) { }
                    list.Add(rtt);
                    progress?.Invoke(i, rtt);
                    if (i < count) ct.WaitHandle.WaitOne(intervalMs);
                }
            return list;
        }

        public static string Summary(List<long?> rtts)
        {
            PingStats s = PingStats.Of(rtts);
            return s.Replies == 0 ? "aucune réponse" : string.Format("{0:0} ms · gigue {1:0} ms · {2:0} % perdus", s.Avg, s.Jitter, s.Loss);
        }
    }

    /// <summary>Débit en Mb/s, mesuré par plusieurs échanges HTTP en parallèle avec Api.Cfg.SpeedServer.</summary>
    public static class Speed
    {
        const int Chunk = 400 * 65536;   // bytes per request
        static readonly byte[] Block = new byte[65536];

        public static string LastError = "";

        public static double Down(int seconds, int streams, CancellationToken ct, Action<double> progress)
        {
            return Run(seconds, streams, ct, progress, (going, add) =>
            {
                var req = (HttpWebRequest)WebRequest.Create(Api.Cfg.SpeedServer + "/__down?bytes=" + Chunk);
                req.Timeout = 10000;
                WebResponse r = req.GetResponse();
                try
                {
                    var s = r.GetResponseStream();
                    var buf = new byte[65536];
                    for (int n; going() && (n = s.Read(buf, 0, buf.Length)) > 0;) add(n);
                }
                finally { req.Abort(); r.Close(); }
            });
        }

        public static double Up(int seconds, int streams, CancellationToken ct, Action<double> progress)
        {
            return Run(seconds, streams, ct, progress, (going, add) =>
            {
                var req = (HttpWebRequest)WebRequest.Create(Api.Cfg.SpeedServer + "/__up");
                req.Method = "POST"; req.Timeout = 10000; req.ContentLength = Chunk; req.AllowWriteStreamBuffering = false;
                try
                {
                    var s = req.GetRequestStream();
                    int sent = 0;
                    for (; sent < Chunk && going(); sent += Block.Length) { s.Write(Block, 0, Block.Length); add(Block.Length); }
                    // A body cut short by the end of the test is dropped by the abort below.
                    if (sent < Chunk) return;
                    s.Close();
                    req.GetResponse().Close();
                }
                finally { req.Abort(); }
            });
        }

        /// <summary>
        /// Runs the transfer on each stream, request after request, until the time is up. The first
        /// error met before then is kept in LastError.
        /// </summary>
        static double Run(int seconds, int streams, CancellationToken ct, Action<double> progress, Action<Func<bool>, Action<int>> transfer)
        {
            long bytes = 0;
            string error = "";
            var sw = Stopwatch.StartNew();
            Func<bool> going = () => sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested;
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, streams);
            Task[] tasks = Enumerable.Range(0, streams).Select(_ => Task.Run(() =>
            {
                try { while (going()) transfer(going, n => Interlocked.Add(ref bytes, n)); }
                catch (Exception x) { if (going()) Interlocked.CompareExchange(ref error, x.Message, ""); }
            })).ToArray();
            while (!Task.WaitAll(tasks, 250)) progress?.Invoke(Mbps(Interlocked.Read(ref bytes), sw.Elapsed));
            LastError = error;
            return Mbps(bytes, sw.Elapsed);
        }

        static double Mbps(long bytes, TimeSpan t) { return t.TotalSeconds > 0 ? bytes * 8 / t.TotalSeconds / 1e6 : 0; }
    }

    public enum Status { Good, Warn, Bad, Info }

    /// <summary>Un critère du résultat ; Info n'entre pas dans la note.</summary>
    public sealed class Item
    {
        public string Group = "", Label = "", Value = "", Text = "", Advice = "";
        public Status Status;
    }

    public sealed class Verdict
    {
        public string Grade = "?", Text = "";
        public int? Score;
        public List<Item> Items = new List<Item>();
    }

    /// <summary>La note du test : chaque mesure devient un critère. Tous les seuils sont ici.</summary>
    public static class Check
    {
        // For each measure, the good limit then the warn limit; past the warn limit it is bad.
        const double SignalGood = -60, SignalWarn = -70;   // dBm
        const double CrowdGood = 1, CrowdWarn = 3;         // overlapping neighbours
        const double GenGood = 5, GenWarn = 4;             // Wi-Fi generation
        const double RateGood = 300, RateWarn = 100;       // link rate, Mb/s
        const double BoxGood = 10, BoxWarn = 30;           // latency and jitter to the box, ms
        const double WanGood = 30, WanWarn = 80;           // latency and jitter to Internet, ms
        const double LossGood = 0, LossWarn = 2;           // %
        const double DownGood = 50, DownWarn = 10;         // Mb/s
        const double UpGood = 10, UpWarn = 2;              // Mb/s
        // A Good item counts 1 and a Warn item ½; the share of the scored items gives the score.
        static readonly (int Min, string Grade, string Text)[] Grades =
        {
            (85, "A", "Excellente connexion"), (70, "B", "Bonne connexion"), (55, "C", "Connexion correcte"),
            (40, "D", "Connexion médiocre"), (0, "E", "Mauvaise connexion"),
        };

        static Status High(double v, double good, double warn) { return v >= good ? Status.Good : v >= warn ? Status.Warn : Status.Bad; }
        static Status Low(double v, double good, double warn) { return v <= good ? Status.Good : v <= warn ? Status.Warn : Status.Bad; }

        public static Verdict Evaluate(TestData d)
        {
            var v = new Verdict();
            void Add(string group, Status s, string label, string value, string text, string advice)
            {
                v.Items.Add(new Item { Group = group, Status = s, Label = label, Value = value, Text = text, Advice = s == Status.Good ? "" : advice });
            }

            int? rssi = d.Conn.Rssi ?? d.Net?.Rssi;
            if (rssi.HasValue)
                Add("Wi-Fi", High(rssi.Value, SignalGood, SignalWarn), "Signal", rssi + " dBm", Radio.Quality(rssi.Value),
                    "Rapproche le PC de la box, ou ajoute un répéteur entre les deux.");
            string band = d.Net?.Band ?? Radio.BandOf(Radio.FreqOf(d.Conn.Channel, ""));
            if (band == "2.4")
            {
                bool five = d.Scan.Any(n => n.Ssid == d.Conn.Ssid && n.Ssid != "" && n.Band != "2.4");
                Add("Wi-Fi", five ? Status.Warn : Status.Info, "Bande", "2,4 GHz", "seule bande vue pour ce réseau",
                    five ? "Ta box émet aussi en 5 GHz sous le même nom : plus rapide et moins encombré, si tu es assez près." : "");
            }
            else if (band != "") Add("Wi-Fi", Status.Good, "Bande", Radio.BandLabel(band), "bande rapide et peu encombrée", "");
            if (d.Net != null)
            {
                int crowd = d.Scan.Count(n => n.Bssid != d.Net.Bssid && n.Overlaps(d.Net));
                Add("Wi-Fi", Low(crowd, CrowdGood, CrowdWarn), "Canal", "canal " + d.Net.Channel, crowd + " réseau(x) voisin(s) sur les mêmes fréquences",
                    "Choisis dans la box un canal moins occupé (1, 6 ou 11 en 2,4 GHz).");
            }
            int gen = Math.Max(d.Net?.Gen ?? 0, Radio.GenFromPhy(d.Conn.Phy));
            if (gen > 0)
                Add("Wi-Fi", High(gen, GenGood, GenWarn), "Norme", Radio.GenLabel(gen), "norme de la liaison",
                    "Une box ou une carte Wi-Fi plus récente irait plus vite.");
            if (d.Net != null)
            {
                string sec = d.Net.Security;
                Add("Wi-Fi", sec == "Ouvert" || sec == "WEP" ? Status.Bad : sec == "WPA" ? Status.Warn : Status.Good, "Sécurité", sec,
                    "chiffrement du réseau", "Passe la box en WPA2 ou WPA3 : ce réseau est trop facile à écouter.");
            }
            long rate = d.Conn.TxKbps / 1000;
            Add("Wi-Fi", High(rate, RateGood, RateWarn), "Vitesse de liaison", rate + " Mb/s", "débit brut entre le PC et la borne",
                "Le signal ou la norme limitent la liaison : rapproche-toi de la box.");

            if (d.Gateway == null)
                Add("Box", Status.Info, "Box (passerelle)", "introuvable", "pas de passerelle : la latence locale n'a pas été mesurée", "");
            else Pings(Add, "Box", "la box", d.Gateway, BoxGood, BoxWarn, "Les pics vers la box viennent du Wi-Fi : signal, canal encombré ou appareils gourmands.");

            if (d.Internet == null || d.Internet.Replies == 0)
            {
                Add("Internet", Status.Bad, "Latence vers Internet", "aucune réponse", "", "Vérifie que la box est bien connectée à Internet.");
                v.Grade = "E"; v.Text = "Pas d'accès à Internet";
                return v;
            }
            Pings(Add, "Internet", "Internet", d.Internet, WanGood, WanWarn, "La ligne ou le fournisseur ajoutent du délai : redémarre la box, puis compare plus tard.");
            if (d.SpeedError != "")
                Add("Internet", Status.Info, "Débit", "non mesuré", d.SpeedError, "Le serveur de débit n'a pas répondu : vérifie son adresse dans les réglages (⚙).");
            else
            {
                Add("Internet", High(d.Down, DownGood, DownWarn), "Débit descendant", string.Format("{0:0.0} Mb/s", d.Down), "téléchargement",
                    "Débit faible : compare au débit de ton abonnement, en câble si possible.");
                Add("Internet", High(d.Up, UpGood, UpWarn), "Débit montant", string.Format("{0:0.0} Mb/s", d.Up), "envoi",
                    "Envoi lent : les appels vidéo et les sauvegardes en ligne en souffriront.");
            }

            var scored = v.Items.Where(i => i.Status != Status.Info).ToList();
            v.Score = (int)Math.Round(100 * scored.Sum(i => i.Status == Status.Good ? 1 : i.Status == Status.Warn ? 0.5 : 0) / scored.Count);
            var g = Grades.First(x => v.Score >= x.Min);
            v.Grade = g.Grade; v.Text = g.Text;
            return v;
        }

        /// <summary>Latency with jitter, then loss, for one ping series.</summary>
        static void Pings(Action<string, Status, string, string, string, string> add, string group, string to, PingStats s,
            double good, double warn, string advice)
        {
            Status lat = s.Replies == 0 ? Status.Bad : (Status)Math.Max((int)Low(s.Avg, good, warn), (int)Low(s.Jitter, good, warn));
            add(group, lat, "Latence vers " + to, s.Replies == 0 ? "aucune réponse" : string.Format("{0:0} ms · gigue {1:0} ms", s.Avg, s.Jitter),
                "temps d'aller-retour moyen et sa variation", advice);
            add(group, Low(s.Loss, LossGood, LossWarn), "Pertes vers " + to, string.Format("{0:0} %", s.Loss), "envois restés sans réponse",
                "Des paquets se perdent : vérifie le signal, puis le câble de la box.");
        }
    }
}
