using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MesureWifi
{
    /// <summary>Ce qu'une borne annonce dans ses éléments d'information 802.11.</summary>
    public sealed class IeInfo
    {
        public string Ssid = "";
        public string Security = "Ouvert";
        public int Width = 20, Gen;
        /// <summary>Centre channel of the occupied block; 0 when only the primary channel is known.</summary>
        public int Center;
        public int? Utilization, Stations;
        public bool K, V, R;

        public string RoamLabel
        {
            get
            {
                var l = new List<string>();
                if (K) l.Add("k");
                if (V) l.Add("v");
                if (R) l.Add("r");
                return l.Count == 0 ? "" : "802.11" + string.Join("/", l);
            }
        }

        void Wider(int width, int center)
        {
            if (width > Width) { Width = width; Center = center; }
        }

        public static IeInfo Parse(byte[] ies, bool privacy, int phy)
        {
            var info = new IeInfo { Gen = Radio.GenFromPhy(phy) };
            bool rsn = false, wpa = false, psk = false, sae = false, eap = false, owe = false;
            // Each element is an id, a length, then that many bytes; a length running past the end
            // stops the walk.
            for (int i = 0; i + 2 <= ies.Length; i += 2 + ies[i + 1])
            {
                int id = ies[i], len = ies[i + 1];
                if (i + 2 + len > ies.Length) break;
                byte[] d = new byte[len];
                Array.Copy(ies, i + 2, d, 0, len);
                switch (id)
                {
                    case 0: info.Ssid = Encoding.UTF8.GetString(d); break;
                    case 11:   // BSS Load: stations, then utilization out of 255
                        if (len >= 3) { info.Stations = d[0] | d[1] << 8; info.Utilization = (d[2] * 100 + 127) / 255; }
                        break;
                    case 45: info.Gen = Math.Max(info.Gen, 4); break;
                    case 61:   // HT Operation: a secondary channel above (1) or below (3) makes 40 MHz
                        if (len >= 2 && (d[1] & 3) != 0) info.Wider(40, d[0] + ((d[1] & 3) == 1 ? 2 : -2));
                        break;
                    case 191: info.Gen = Math.Max(info.Gen, 5); break;
                    case 192:  // VHT Operation: width, then the two centre segments
                        if (len >= 3 && d[0] == 1) info.Wider(d[2] != 0 && Math.Abs(d[2] - d[1]) == 8 ? 160 : 80, d[2] != 0 ? d[2] : d[1]);
                        else if (len >= 3 && d[0] >= 2) info.Wider(160, d[1]);
                        break;
                    case 48:
                        rsn = true;
                        foreach (int akm in Akms(d))
                        {
                            psk |= akm == 2 || akm == 4 || akm == 6;
                            sae |= akm == 8 || akm == 9 || akm == 24 || akm == 25;
                            eap |= akm == 1 || akm == 3 || akm == 5 || akm == 11 || akm == 12 || akm == 13;
                            owe |= akm == 18;
                        }
                        break;
                    case 221: wpa |= len >= 4 && d[0] == 0x00 && d[1] == 0x50 && d[2] == 0xF2 && d[3] == 1; break;
                    case 70: info.K = true; break;
                    case 127: info.V |= len >= 3 && (d[2] & 0x08) != 0; break;   // bit 19: BSS transition
                    case 54: info.R = true; break;
                    case 255: if (len >= 1) info.Extension(d); break;
                }
            }
            info.Security = rsn ? (psk && sae ? "WPA2/WPA3" : sae ? "WPA3" : psk ? "WPA2" : eap ? "WPA entreprise" : owe ? "OWE" : "WPA2")
                : wpa ? "WPA" : privacy ? "WEP" : "Ouvert";
            return info;
        }

        /// <summary>AKM suite types of an RSN element (00-0F-AC suites only).</summary>
        static IEnumerable<int> Akms(byte[] d)
        {
            // Version (2) and group cipher (4), then the pairwise list, then the AKM list.
            int p = 6;
            if (p + 2 > d.Length) yield break;
            p += 2 + 4 * (d[p] | d[p + 1] << 8);
            if (p + 2 > d.Length) yield break;
            int n = d[p] | d[p + 1] << 8;
            for (int k = 0, q = p + 2; k < n && q + 4 <= d.Length; k++, q += 4)
                if (d[q] == 0x00 && d[q + 1] == 0x0F && d[q + 2] == 0xAC) yield return d[q + 3];
        }

        /// <summary>Element 255: HE (Wi-Fi 6) and EHT (Wi-Fi 7) capabilities and operation.</summary>
        void Extension(byte[] d)
        {
            switch (d[0])
            {
                case 35: Gen = Math.Max(Gen, 6); break;
                case 108: Gen = Math.Max(Gen, 7); break;
                case 36:
                    if (d.Length < 7) break;
                    // HE Operation: parameters (3), colour (1), MCS set (2), then the optional VHT
                    // info (3), co-hosted BSS (1) and 6 GHz info: primary, control, CCFS0, CCFS1.
                    int par = d[1] | d[2] << 8 | d[3] << 16, p = 7 + ((par & 1 << 14) != 0 ? 3 : 0) + ((par & 1 << 15) != 0 ? 1 : 0);
                    if ((par & 1 << 17) != 0 && p + 5 <= d.Length) Wider(20 << (d[p + 1] & 3), d[p + 3] != 0 ? d[p + 3] : d[p + 2]);
                    break;
                case 106:
                    // EHT Operation: parameters (1), MCS set (4), then control, CCFS0, CCFS1.
                    if (d.Length >= 9 && (d[1] & 1) != 0 && (d[6] & 7) <= 4) Wider(20 << (d[6] & 7), d[8] != 0 ? d[8] : d[7]);
                    break;
            }
        }
    }

    /// <summary>Un réseau des alentours, tel que la liste et le détail le montrent.</summary>
    public sealed class Net
    {
        public string Ssid = "", Bssid = "", Band = "", Security = "", Vendor = "", RoamLabel = "";
        public int Rssi, Quality, Channel, Freq, Width, Gen;
        public bool Virtual;
        public int? Utilization, Stations;
        public DateTime FirstSeen, LastSeen;
        int center;

        public string Name { get { return Ssid == "" ? "(réseau masqué)" : Ssid; } }
        public string GenLabel { get { return Radio.GenLabel(Gen); } }

        public static Net From(BssEntry e)
        {
            var (vendor, isVirtual) = Oui.Lookup(e.Bssid);
            DateTime now = DateTime.Now;
            return new Net
            {
                Ssid = e.Ssid, Bssid = e.Bssid, Rssi = e.Rssi, Quality = e.Quality, Channel = e.Channel,
                Freq = e.FreqMHz, Band = e.Band, Width = e.Info.Width, Gen = e.Info.Gen, Security = e.Info.Security,
                Vendor = vendor, Virtual = isVirtual, Utilization = e.Info.Utilization, Stations = e.Info.Stations,
                RoamLabel = e.Info.RoamLabel, FirstSeen = now, LastSeen = now,
                center = e.Info.Center != 0 ? e.Info.Center : e.Channel,
            };
        }

        /// <summary>Same band, and the blocks of spectrum the two occupy intersect.</summary>
        public bool Overlaps(Net o)
        {
            if (Band == "" || Band != o.Band) return false;
            int a = Radio.FreqOf(center, Band), b = Radio.FreqOf(o.center, o.Band);
            return Math.Abs(a - b) * 2 < Width + o.Width;
        }
    }

    /// <summary>Fabricant d'une adresse MAC, d'après la liste IEEE embarquée dans l'exe.</summary>
    public static class Oui
    {
        static readonly Lazy<Dictionary<string, string>> table = new Lazy<Dictionary<string, string>>(Load);

        public static (string, bool) Lookup(string bssid)
        {
            if (string.IsNullOrEmpty(bssid) || bssid.Length < 8) return ("", false);
            // Bit 0x02 of the first byte marks a locally administered address, which no maker owns.
            if ((Convert.ToInt32(bssid.Substring(0, 2), 16) & 2) != 0) return ("", true);
            return (table.Value.TryGetValue(bssid.Substring(0, 8).Replace(':', '-').ToUpperInvariant(), out string v) ? v : "", false);
        }

        static Dictionary<string, string> Load()
        {
            var t = new Dictionary<string, string>();
            using (Stream s = typeof(Oui).Assembly.GetManifestResourceStream("oui.txt"))
            {
                if (s == null) return t;
                using (var r = new StreamReader(s))
                    for (string l; (l = r.ReadLine()) != null;)
                    {
                        // "00-1A-2B   (hex)<tabs>Vendor" lines carry the prefix and the name.
                        if (l.Length > 16 && string.CompareOrdinal(l, 11, "(hex)", 0, 5) == 0) t[l.Substring(0, 8)] = l.Substring(16).Trim();
                    }
            }
            return t;
        }
    }

    /// <summary>Adresses de ce PC sur la carte Wi-Fi.</summary>
    public sealed class Client
    {
        public string Ip = "", Gateway = "", Mac = "";
    }

    public static class ClientInfo
    {
        public static Client For(WlanInterface w)
        {
            var c = new Client();
            // Windows names the adapter by the interface GUID; Mono by its name, which is also its
            // description there.
            NetworkInterface ni = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                string.Equals(n.Id.Trim('{', '}'), w.Id.ToString(), StringComparison.OrdinalIgnoreCase) || n.Description == w.Description);
            if (ni == null) return c;
            IPInterfaceProperties p = ni.GetIPProperties();
            c.Ip = p.UnicastAddresses.Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";
            c.Gateway = p.GatewayAddresses.Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";
            c.Mac = string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
            return c;
        }
    }
}
