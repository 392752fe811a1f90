using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MesureWifi
{
    public sealed class WlanInterface
    {
        public Guid Id;
        public string Description = "";
        public int State;
    }

    /// <summary>Informations sur la connexion en cours, telles que Windows les rapporte.</summary>
    public sealed class Connection
    {
        public string Ssid = "";
        public string Bssid = "";
        public int Phy;
        public int Quality;
        public long RxKbps, TxKbps;
        public int? Rssi;
        public int Channel;
    }

    /// <summary>Un réseau Wi-Fi détecté par la carte.</summary>
    public sealed class BssEntry
    {
        public string Ssid = "", Bssid = "";
        public int Rssi, Quality, Phy;
        public long FreqKHz;
        public int Capability;
        public byte[] Ies = Array.Empty<byte>();
        public IeInfo Info = new IeInfo();

        /// <summary>
        /// Windows reports kHz. For example, 2437000 kHz gives 2437 MHz, which is channel 6.
        /// </summary>
        public int FreqMHz { get { return (int)(FreqKHz / 1000); } }
        public int Channel { get { return Radio.ChannelOf(FreqMHz); } }
        public string Band { get { return Radio.BandOf(FreqMHz); } }
    }

    public sealed class WlanException : Exception
    {
        public readonly int Code;
        public WlanException(int code, string what) : base(what + " (code Windows " + code + ")") { Code = code; }
        /// <summary>
        /// Code 5 is read as location access being refused, which the settings dialog explains.
        /// </summary>
        public bool LocationDenied { get { return Code == Wlan.ERROR_ACCESS_DENIED; } }   // accès refusé
    }

    /// <summary>Interrogation de la carte Wi-Fi via wlanapi.dll.</summary>
    public static class Wlan
    {
        const int OpCurrentConnection = 7;
        const int OpChannel = 8;
        const int OpRssi = 268435714;            // wlan_intf_opcode_rssi
        public const int ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// Handle() takes no lock itself, so every caller must hold Sync. This also keeps the
        /// handle from being opened twice.
        /// </summary>
        static readonly object Sync = new object();   // un seul appel natif à la fois
        static IntPtr handle = IntPtr.Zero;

        [DllImport("wlanapi.dll")]
        static extern int WlanOpenHandle(uint ver, IntPtr res, out uint negotiated, out IntPtr handle);

        [DllImport("wlanapi.dll")]
        static extern int WlanEnumInterfaces(IntPtr h, IntPtr res, out IntPtr list);

        [DllImport("wlanapi.dll", EntryPoint = "WlanQueryInterface")]
        static extern int WlanQueryInterface(IntPtr h, ref Guid g, int opcode, IntPtr res, out int size, out IntPtr data, out int valueType);

        [DllImport("wlanapi.dll")]
        static extern int WlanScan(IntPtr h, ref Guid g, IntPtr ssid, IntPtr ie, IntPtr res);

        [DllImport("wlanapi.dll")]
        static extern int WlanGetNetworkBssList(IntPtr h, ref Guid g, IntPtr ssid, int bssType, bool securityEnabled, IntPtr res, out IntPtr list);

        [DllImport("wlanapi.dll")]
        static extern void WlanFreeMemory(IntPtr p);

        /// <summary>
        /// The handle is opened lazily with client version 2 and never closed here. A failed open
        /// leaves it zero, so the next call retries.
        /// </summary>
        static IntPtr Handle()
        {
            if (handle == IntPtr.Zero)
            {
                int rc = WlanOpenHandle(2, IntPtr.Zero, out _, out handle);
                if (rc != 0) throw new WlanException(rc, "Service Wi-Fi de Windows indisponible");
            }
            return handle;
        }

        static string Mac(IntPtr p)
        {
            byte[] b = new byte[6];
            Marshal.Copy(p, b, 0, 6);
            // Six bytes in order. For example, 00-1A-2B-3C-4D-5E becomes 00:1a:2b:3c:4d:5e.
            return BitConverter.ToString(b).Replace('-', ':').ToLowerInvariant();
        }

        static string Ssid(IntPtr p)
        {
            // DOT11_SSID is a 32-bit length followed by a 32-byte buffer. The length is clamped so
            // a bad value cannot read past the buffer, and the bytes are decoded as UTF-8.
            int n = Marshal.ReadInt32(p);
            n = Math.Max(0, Math.Min(32, n));
            byte[] b = new byte[n];
            Marshal.Copy(IntPtr.Add(p, 4), b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        public static List<WlanInterface> Interfaces()
        {
            lock (Sync)
            {
                int rc = WlanEnumInterfaces(Handle(), IntPtr.Zero, out var p);
                if (rc != 0) throw new WlanException(rc, "Liste des cartes Wi-Fi impossible");
                var list = new List<WlanInterface>();
                try
                {
                    int count = Marshal.ReadInt32(p);
                    for (int i = 0; i < count; i++)
                    {
                        // After an 8-byte header (count, index), each entry is 532 bytes: a
                        // 16-byte GUID, 256 UTF-16 characters, then a 4-byte state.
                        IntPtr e = IntPtr.Add(p, 8 + i * 532);
                        byte[] g = new byte[16];
                        Marshal.Copy(e, g, 0, 16);
                        var guid = new Guid(g);
                        string desc = Marshal.PtrToStringUni(IntPtr.Add(e, 16)) ?? "";
                        int state = Marshal.ReadInt32(e, 16 + 256 * 2);   // après le guid et la chaîne de 256 caractères
                        list.Add(new WlanInterface { Id = guid, Description = desc, State = state });
                    }
                }
                finally { WlanFreeMemory(p); }
                return list;
            }
        }

        public static WlanInterface MainInterface()
        {
            var all = Interfaces();
            if (all.Count == 0) return null;
            // Prefers the first connected card, otherwise the first one listed. Returns null when
            // there is none.
            return all.Find(i => i.State == 1) ?? all[0];   // 1 = connectée
        }

        /// <summary>
        /// Takes no lock, so it must only be called while Sync is held, as Current does. On
        /// failure, value stays 0.
        /// </summary>
        static bool QueryInt(Guid g, int opcode, out int value)
        {
            value = 0;
            int rc = WlanQueryInterface(Handle(), ref g, opcode, IntPtr.Zero, out _, out var data, out _);
            if (rc != 0) return false;
            try { value = Marshal.ReadInt32(data); }
            finally { WlanFreeMemory(data); }
            return true;
        }

        /// <summary>Connexion en cours sur cette carte, ou null si elle n'est pas associée.</summary>
        public static Connection Current(Guid g, out int rc)
        {
            lock (Sync)
            {
                // Offsets follow WLAN_CONNECTION_ATTRIBUTES: the state is at 0, a 256-character
                // profile name starts at 8, and association data (SSID, BSSID at 560, PHY,
                // quality, rates) starts at 520.
                rc = WlanQueryInterface(Handle(), ref g, OpCurrentConnection, IntPtr.Zero, out _, out var data, out _);
                if (rc != 0) return null;
                var c = new Connection();
                try
                {
                    int state = Marshal.ReadInt32(data, 0);
                    // Any state other than connected returns null. The finally block still frees
                    // the buffer.
                    if (state != 1) return null;
                    c.Ssid = Ssid(IntPtr.Add(data, 520));
                    c.Bssid = Mac(IntPtr.Add(data, 560));
                    c.Phy = Marshal.ReadInt32(data, 568);
                    c.Quality = Marshal.ReadInt32(data, 576);
                    // Rates are unsigned 32-bit values, and the uint cast keeps large values from
                    // turning negative.
                    c.RxKbps = (uint)Marshal.ReadInt32(data, 580);
                    c.TxKbps = (uint)Marshal.ReadInt32(data, 584);
                }
                finally { WlanFreeMemory(data); }
                // RSSI is kept only when negative, so a zero or failed reading leaves it null.
                if (QueryInt(g, OpRssi, out int rssi) && rssi < 0) c.Rssi = rssi;
                if (QueryInt(g, OpChannel, out int ch)) c.Channel = ch;
                return c;
            }
        }

        public static void Scan(Guid g)
        {
            // The result code is ignored. The scan completes asynchronously, and its results
            // appear in a later Networks call.
            lock (Sync) WlanScan(Handle(), ref g, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Réseaux détectés par cette carte (depuis le dernier balayage Windows).</summary>
        public static List<BssEntry> Networks(Guid g)
        {
            lock (Sync)
            {
                int rc = WlanGetNetworkBssList(Handle(), ref g, IntPtr.Zero, 3, false, IntPtr.Zero, out var p);
                if (rc != 0) throw new WlanException(rc, "Liste des réseaux Wi-Fi impossible");
                var list = new List<BssEntry>();
                try
                {
                    // WLAN_BSS_LIST holds its total size at 0 and the count at 4. Entries of 360
                    // bytes start at 8.
                    int count = Marshal.ReadInt32(p, 4);
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr e = IntPtr.Add(p, 8 + i * 360);
                        // The IE offset is relative to the entry itself. The copy is capped at
                        // 4096 bytes and skipped when the size is zero or negative.
                        int off = Marshal.ReadInt32(e, 352), size = Marshal.ReadInt32(e, 356);
                        byte[] ies = new byte[Math.Max(0, Math.Min(size, 4096))];
                        if (ies.Length > 0) Marshal.Copy(IntPtr.Add(e, off), ies, 0, ies.Length);
                        var entry = new BssEntry
                        {
                            Ssid = Ssid(e),
                            Bssid = Mac(IntPtr.Add(e, 40)),
                            Phy = Marshal.ReadInt32(e, 52),
                            Rssi = Marshal.ReadInt32(e, 56),
                            Quality = Marshal.ReadInt32(e, 60),
                            Capability = Marshal.ReadInt16(e, 88) & 0xFFFF,
                            FreqKHz = (uint)Marshal.ReadInt32(e, 92),
                            Ies = ies
                        };
                        // Bit 0x0010 of the capability field is the privacy flag.
                        entry.Info = IeInfo.Parse(ies, (entry.Capability & 0x0010) != 0, entry.Phy);
                        // An empty SSID falls back to the one carried in the IEs.
                        if (string.IsNullOrEmpty(entry.Ssid) && !string.IsNullOrEmpty(entry.Info.Ssid)) entry.Ssid = entry.Info.Ssid;
                        list.Add(entry);
                    }
                }
                finally { WlanFreeMemory(p); }
                return list;
            }
        }
    }

    /// <summary>Passage entre fréquence, canal et bande, et libellés d'affichage.</summary>
    public static class Radio
    {
        public static int ChannelOf(int mhz)
        {
            if (mhz <= 0) return 0;
            // 2484 MHz is off the 5 MHz grid, where the formula would give 15 instead of 14.
            if (mhz == 2484) return 14;
            // For example, 2412 MHz gives channel 1, 5180 MHz gives 36, and 5955 MHz gives 6 GHz
            // channel 1.
            if (mhz < 3000) return (mhz - 2407) / 5;
            if (mhz < 5925) return (mhz - 5000) / 5;
            return (mhz - 5950) / 5;
        }

        public static int FreqOf(int channel, string band)
        {
            if (channel <= 0) return 0;
            if (band == "6") return 5950 + channel * 5;
            // With no band given, channels up to 14 are taken as 2.4 GHz and higher ones as 5 GHz,
            // so a 6 GHz channel needs band "6".
            if (band == "2.4" || (band == "" && channel <= 14)) return channel == 14 ? 2484 : 2407 + channel * 5;
            return 5000 + channel * 5;
        }

        public static string BandOf(int mhz)
        {
            if (mhz <= 0) return "";
            if (mhz < 3000) return "2.4";
            if (mhz < 5925) return "5";
            return "6";
        }

        public static string BandLabel(string band)
        {
            // Uses the French decimal comma, so "2.4" shows as "2,4 GHz".
            return string.IsNullOrEmpty(band) ? "—" : band.Replace('.', ',') + " GHz";
        }

        /// <summary>
        /// The dBm thresholds are inclusive: -67 is "bon" and -68 is "moyen".
        /// </summary>
        public static string Quality(int rssi)
        {
            if (rssi >= -50) return "excellent";
            if (rssi >= -60) return "très bon";
            if (rssi >= -67) return "bon";
            if (rssi >= -72) return "moyen";
            if (rssi >= -80) return "faible";
            return "très faible";
        }

        public static string GenLabel(int gen)
        {
            return gen >= 4 ? "Wi-Fi " + gen : gen == 3 ? "802.11a/g" : gen == 2 ? "802.11b" : "—";
        }

        /// <summary>Génération déduite du type PHY 802.11 rapporté par Windows.</summary>
        public static int GenFromPhy(int phy)
        {
            switch (phy)
            {
                case 11: return 7;   // 802.11be
                case 10: return 6;   // 802.11ax
                case 8: return 5;    // 802.11ac
                case 7: return 4;    // 802.11n
                case 4: case 6: return 3; // a/g
                case 5: return 2;    // b
            }
            // Unknown PHY types give 0, which GenLabel shows as a dash.
            return 0;
        }
    }
}
