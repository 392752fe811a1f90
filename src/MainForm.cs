using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MesureWifi
{
    /// <summary>
    /// Fenêtre principale : l'état du Wi-Fi du PC, en clair, et la liste des réseaux des
    /// alentours.
    /// </summary>
    public sealed class MainForm : Form
    {
        WlanInterface iface;
        Connection conn;
        Client client;
        bool scanning;

        readonly Timer liveTimer = new Timer { Interval = 1000 };  // lit le Wi-Fi en continu
        readonly Timer scanTimer = new Timer { Interval = 10000 }; // réinterroge les réseaux

        readonly Dictionary<string, Net> networks = new Dictionary<string, Net>();
        readonly Dictionary<string, List<int>> history = new Dictionary<string, List<int>>();
        DateTime lastScan = DateTime.MinValue;
        string selected = "";

        readonly Label lblScan = new Label
        {
            AutoSize = true, ForeColor = Theme.HeaderMuted, Font = Theme.Font(9f),
            Margin = new Padding(0, 10, 10, 0),
        };
        readonly Panel banner = new Panel
        {
            Dock = DockStyle.Top, Height = 48, BackColor = Theme.WarnSoft, Visible = false,
            Padding = new Padding(16, 8, 16, 8),
        };
        readonly Label bannerText = new Label
        {
            Dock = DockStyle.Fill, ForeColor = Theme.Ink, Font = Theme.Font(9.5f),
            TextAlign = ContentAlignment.MiddleLeft,
        };

        readonly SignalGauge gauge = new SignalGauge { Size = new Size(160, 160), Location = new Point(18, 30) };
        readonly Label lblConnTitle = new Label
        {
            AutoSize = true, Font = Theme.Font(16f, FontStyle.Bold), ForeColor = Theme.Ink,
            Location = new Point(196, 18),
        };
        readonly Label lblConnSub = new Label
        {
            AutoSize = true, Font = Theme.Font(9.5f), ForeColor = Theme.Muted,
            Location = new Point(198, 50),
        };
        readonly TableLayoutPanel connGrid = new TableLayoutPanel
        {
            Location = new Point(196, 78), ColumnCount = 3, RowCount = 4, BackColor = Theme.Card,
        };
        readonly Dictionary<string, Label> connValues = new Dictionary<string, Label>();

        readonly NetList list = new NetList { Dock = DockStyle.Fill };
        readonly Label lblCount = new Label
        {
            AutoSize = true, Font = Theme.Font(13f, FontStyle.Bold), ForeColor = Theme.Ink,
            Margin = new Padding(0, 4, 16, 0),
        };
        readonly TextBox search = new TextBox
        {
            Width = 220, Font = Theme.Font(10f), Margin = new Padding(12, 4, 0, 0),
        };
        string band = "";
        int sortColumn = 1;
        bool sortDesc = true;

        readonly Label dTitle = new Label
        {
            AutoSize = false, Dock = DockStyle.Top, Height = 34, Font = Theme.Font(14f, FontStyle.Bold),
            ForeColor = Theme.Ink, AutoEllipsis = true,
        };
        readonly Label dSub = new Label
        {
            AutoSize = false, Dock = DockStyle.Top, Height = 22, Font = Theme.Font(9.5f), ForeColor = Theme.Muted,
        };
        readonly Label dSignal = new Label
        {
            AutoSize = false, Dock = DockStyle.Top, Height = 40, Font = Theme.Mono(20f, FontStyle.Bold),
        };
        readonly TableLayoutPanel dGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, BackColor = Theme.Card,
            Padding = new Padding(0, 6, 0, 6),
        };
        readonly Sparkline spark = new Sparkline { Dock = DockStyle.Top, Height = 80 };
        readonly FlatBtn dCopy = new FlatBtn("Copier l'adresse MAC") { Dock = DockStyle.Top };

        public MainForm()
        {
            Text = "Mesure Wi-Fi";
            Font = Theme.Font(10f);
            BackColor = Theme.Bg;
            Size = new Size(1280, 820);
            MinimumSize = new Size(1040, 680);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Theme.Bg,
                Padding = new Padding(16),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 232f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Control conn = BuildConnection(); conn.Margin = new Padding(0, 0, 14, 14);
            grid.Controls.Add(conn, 0, 0);
            Control nets = BuildNetworks(); nets.Margin = new Padding(0, 0, 14, 0);
            grid.Controls.Add(nets, 0, 1);
            Control detail = BuildDetail();
            grid.Controls.Add(detail, 1, 0);
            grid.SetRowSpan(detail, 2);

            var fix = new FlatBtn("Ouvrir les réglages de localisation") { Dock = DockStyle.Right };
            fix.Click += (s, e) => OpenLocationSettings();
            banner.Controls.Add(bannerText);
            banner.Controls.Add(fix);

            Controls.Add(grid);
            // Docked controls added later are laid out first, so the header sits at the very top,
            // the banner below it and the grid fills the rest.
            Controls.Add(banner);
            Controls.Add(BuildHeader());

            liveTimer.Tick += (s, e) => RefreshConnection();
            // Timer ticks run on the UI thread, so Scan and RefreshConnection touch the controls
            // and dictionaries without locking; only the waiting part runs on a worker.
            scanTimer.Tick += async (s, e) => await Scan();
            // Polling starts once the window is shown, so the first error or banner appears on a
            // visible form.
            Shown += async (s, e) =>
            {
                RefreshConnection();
                liveTimer.Start();
                scanTimer.Start();
                await Scan();
            };
        }

        Control BuildHeader()
        {
            var bar = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Header };
            var title = new Label
            {
                Text = "📶  Mesure Wi-Fi", AutoSize = true,
                Font = Theme.Font(15f, FontStyle.Bold), ForeColor = Theme.HeaderInk,
                Location = new Point(18, 16),
            };

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, BackColor = Theme.Header,
                Padding = new Padding(0, 13, 14, 0), WrapContents = false,
            };
            var scan = new FlatBtn("Actualiser") { Margin = new Padding(0, 0, 8, 0), BackColor = Theme.Header, ForeColor = Theme.HeaderInk };
            scan.FlatAppearance.BorderColor = Color.FromArgb(52, 70, 88);
            scan.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 46, 61);
            scan.Click += async (s, e) => await Scan();

            var test = new FlatBtn("Tester ma connexion", accent: true) { Margin = new Padding(0, 0, 8, 0) };
            test.Click += (s, e) => RunTest();

            var settings = new FlatBtn("⚙") { BackColor = Theme.Header, ForeColor = Theme.HeaderInk };
            settings.FlatAppearance.BorderColor = Color.FromArgb(52, 70, 88);
            settings.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 46, 61);
            settings.Click += (s, e) => { using (var f = new SettingsForm()) f.ShowDialog(this); };

            actions.Controls.AddRange(new Control[] { lblScan, scan, test, settings });
            bar.Controls.Add(title);
            bar.Controls.Add(actions);
            return bar;
        }

        #region Connexion

        Control BuildConnection()
        {
            // Grille NETTE : chaque case a son titre en haut à gauche et sa valeur dessous.
            var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(0) };

            var rows = new[]
            {
                ("ssid",    "Réseau (SSID)"),
                ("bssid",   "Adresse MAC de la borne"),
                ("vendor",  "Fabricant de la borne"),
                ("band",    "Bande · canal"),
                ("width",   "Largeur · norme"),
                ("security","Sécurité"),
                ("rate",    "Vitesse de liaison"),
                ("load",    "Charge de la borne"),
                ("roam",    "Roaming"),
                ("ip",      "Adresse IP de ce PC"),
                ("gw",      "Box (passerelle)"),
                ("mac",     "Adresse MAC de ce PC"),
            };
            for (int c = 0; c < 3; c++) connGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            foreach (var (key, label) in rows)
            {
                var cell = new Panel
                {
                    Height = 34, Dock = DockStyle.Fill, BackColor = Theme.Card,
                    Margin = new Padding(0, 0, 10, 2),
                };
                var h = new Label
                {
                    Text = label, AutoSize = true, Font = Theme.Font(8.25f),
                    ForeColor = Theme.Muted, Location = new Point(0, 0),
                };
                var v = new Label
                {
                    Text = "—", AutoSize = false, AutoEllipsis = true,
                    Font = Theme.Font(10f, FontStyle.Bold), ForeColor = Theme.Ink,
                    Location = new Point(0, 15), Height = 19,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                };
                // The value label follows its cell's width so AutoEllipsis cuts long names instead
                // of letting them spill into the next column.
                cell.Resize += (s, e) => v.Width = cell.Width;
                if (key == "bssid" || key == "mac")
                {
                    v.Font = Theme.Mono(10.5f, FontStyle.Bold);
                    v.Cursor = Cursors.Hand;
                    v.Click += (s, e) => Copy(v.Text);
                    new ToolTip().SetToolTip(v, "Cliquer pour copier");
                }
                cell.Controls.Add(h);
                cell.Controls.Add(v);
                connValues[key] = v;
                connGrid.Controls.Add(cell);
            }

            // The value grid is sized by hand from the card because it is positioned absolutely
            // next to the gauge rather than docked.
            card.Resize += (s, e) => connGrid.Size = new Size(card.Width - connGrid.Left - 16, card.Height - connGrid.Top - 10);
            card.Controls.AddRange(new Control[] { gauge, lblConnTitle, lblConnSub, connGrid });
            return card;
        }

        void Set(string key, string value)
        {
            if (connValues.TryGetValue(key, out Label l)) l.Text = string.IsNullOrEmpty(value) ? "—" : value;
        }

        void RefreshConnection()
        {
            try
            {
                // The interface is looked up once and reused each second; it is only read again
                // when there is none or when the connection read returns nothing.
                iface = iface ?? Wlan.MainInterface();
                if (iface == null)
                {
                    ShowNoConnection("Aucune carte Wi-Fi", "Ce PC n'a pas de carte Wi-Fi active.");
                    return;
                }
                conn = Wlan.Current(iface.Id, out int rc);
                // The banner is raised from the live read as well as from scans, so the user
                // learns about the location setting even before the first scan ends.
                if (rc == Wlan.ERROR_ACCESS_DENIED) LocationDenied();
                if (conn == null)
                {
                    // Après un allumage, l'interface active peut avoir changé : on la relit.
                    iface = Wlan.MainInterface();
                    ShowNoConnection(rc == Wlan.ERROR_ACCESS_DENIED ? "Accès au Wi-Fi refusé par Windows" : "Pas connecté au Wi-Fi",
                                     rc == Wlan.ERROR_ACCESS_DENIED ? "Active la localisation (bandeau jaune)." : "Les réseaux autour restent visibles en dessous.");
                    return;
                }
                // The banner hides only after a successful read returns code 0, so it does not
                // flicker off on a transient error.
                if (locationDenied && rc == 0) { locationDenied = false; banner.Visible = false; }
                // Client addresses are fetched again while the IP is still empty, as happens right
                // after joining a network before an address is assigned.
                if (client == null || client.Ip == "") client = ClientInfo.For(iface);

                // me stays null when the connected BSSID has not been seen by a scan yet; every
                // line below then falls back to values from the connection itself or shows "—".
                networks.TryGetValue(conn.Bssid, out Net me);
                gauge.Rssi = conn.Rssi;
                lblConnTitle.Text = string.IsNullOrEmpty(conn.Ssid) ? "(réseau masqué)" : conn.Ssid;
                lblConnSub.Text = "Connecté · " + (conn.Rssi.HasValue ? "signal " + Radio.Quality(conn.Rssi.Value) : "signal inconnu")
                                + string.Format(" · qualité Windows {0} %", conn.Quality);

                Set("ssid", conn.Ssid);
                Set("bssid", conn.Bssid);
                string vendor = me?.Vendor ?? Oui.Lookup(conn.Bssid).Item1;
                Set("vendor", vendor != "" ? vendor : (me != null && me.Virtual ? "adresse virtuelle" : "inconnu"));
                // Without scan data the band is inferred from the channel: 1–14 is 2.4 GHz,
                // anything above is shown as 5 GHz, and 0 gives an empty band.
                string band = me?.Band ?? (conn.Channel > 14 ? "5" : conn.Channel > 0 ? "2.4" : "");
                Set("band", string.Format("{0} · canal {1}", Radio.BandLabel(band), conn.Channel));
                // The higher of the scan's generation and the one derived from the PHY type is
                // shown, since either source alone can report an older standard.
                Set("width", me != null ? string.Format("{0} MHz · {1}", me.Width, Radio.GenLabel(Math.Max(me.Gen, Radio.GenFromPhy(conn.Phy)))) : Radio.GenLabel(Radio.GenFromPhy(conn.Phy)));
                Set("security", me?.Security ?? "");
                // Rates arrive in kb/s and are divided with integer division, so 866 700 kb/s
                // shows as 866 Mb/s.
                Set("rate", string.Format("{0} / {1} Mb/s", conn.TxKbps / 1000, conn.RxKbps / 1000));
                Set("load", me != null && me.Utilization.HasValue ? string.Format("{0} % · {1} appareil(s)", me.Utilization, me.Stations) : "non annoncée");
                Set("roam", me == null ? "" : (me.RoamLabel != "" ? me.RoamLabel : "aucune aide"));
                Set("ip", client?.Ip);
                Set("gw", client?.Gateway);
                Set("mac", client?.Mac);

                list.Connected = conn.Bssid;
                list.MySsid = conn.Ssid;
            }
            catch (Exception ex) { lblConnSub.Text = ex.Message; }
        }

        void ShowNoConnection(string title, string sub)
        {
            gauge.Rssi = null;
            lblConnTitle.Text = title;
            lblConnSub.Text = sub;
            foreach (Label l in connValues.Values) l.Text = "—";
            list.Connected = "";
            list.MySsid = "";
            // Clearing the client forces its addresses to be read again on the next connection,
            // which may be on another network.
            client = null;
        }

        bool locationDenied;

        /// <summary>
        /// Windows empêche toute application de bureau de lire la liste des réseaux voisins
        /// tant que la localisation est coupée. On l'explique sans détour, au lieu de montrer
        /// une liste qui se couperait toute seule d'un coup.
        /// </summary>
        void LocationDenied()
        {
            // Called every second while access is refused; the guard sets the banner text only
            // once.
            if (locationDenied) return;
            locationDenied = true;
            bannerText.Text = "Windows bloque l'accès au Wi-Fi tant que la localisation est coupée pour les applications de bureau : "
                              + "Paramètres › Confidentialité et sécurité › Localisation › active « Services de localisation » "
                              + "et « Autoriser les applications de bureau à accéder à votre localisation ».";
            banner.Visible = true;
        }

        public static void OpenLocationSettings()
        {
            try { System.Diagnostics.Process.Start("ms-settings:privacy-location"); } catch { }
        }

        void Copy(string text)
        {
            // "—" is the placeholder for an empty value and is never copied.
            if (string.IsNullOrEmpty(text) || text == "—") return;
            try
            {
                Clipboard.SetText(text);
                lblScan.Text = "« " + text + " » copié.";
            }
            catch { }
        }

        #endregion

        #region Réseaux des alentours

        Control BuildNetworks()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 10) };

            var top = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 42, BackColor = Theme.Card, WrapContents = false,
            };
            top.Controls.Add(lblCount);

            var bands = new[] { ("Toutes", ""), ("2,4 GHz", "2.4"), ("5 GHz", "5"), ("6 GHz", "6") };
            for (int i = 0; i < bands.Length; i++)
            {
                var (text, value) = bands[i];
                var rb = new RadioButton
                {
                    Text = text, Appearance = Appearance.Button, AutoSize = true,
                    FlatStyle = FlatStyle.Flat, Checked = value == "",
                    Margin = new Padding(0, 2, 4, 0), Padding = new Padding(8, 2, 8, 2),
                    Cursor = Cursors.Hand,
                };
                rb.FlatAppearance.BorderColor = Theme.Line;
                rb.FlatAppearance.CheckedBackColor = Theme.Accent;
                rb.CheckedChanged += (s, e) =>
                {
                    rb.ForeColor = rb.Checked ? Color.White : Theme.Ink;
                    if (rb.Checked) { band = value; FillList(); }
                };
                rb.ForeColor = rb.Checked ? Color.White : Theme.Ink;
                top.Controls.Add(rb);
            }

            search.TextChanged += (s, e) => FillList();
            top.Controls.Add(new Label { Text = "🔍", AutoSize = true, Margin = new Padding(14, 6, 0, 0) });
            top.Controls.Add(search);

            // Colonnes : largeurs fixes.
            foreach (var (h, w) in new[]
            {
                ("Réseau", 200), ("Signal", 110), ("Canal", 60), ("Bande", 75), ("Largeur", 75),
                ("Norme", 75), ("Sécurité", 105), ("Adresse MAC (BSSID)", 150), ("Fabricant", 200),
            })
                list.Columns.Add(h, w);
            list.ColumnClick += (s, e) =>
            {
                if (sortColumn == e.Column) sortDesc = !sortDesc;
                else { sortColumn = e.Column; sortDesc = (e.Column == 1); }
                FillList();
            };
            list.SelectedIndexChanged += (s, e) =>
            {
                if (list.SelectedItems.Count > 0 && list.SelectedItems[0].Tag is Net n)
                {
                    selected = n.Bssid;
                    ShowDetail();
                }
            };

            card.Controls.Add(list);
            card.Controls.Add(top);
            return card;
        }

        async System.Threading.Tasks.Task Scan()
        {
            // Scan can be started by the timer, the Shown handler and the Actualiser button at
            // once; this flag drops any call that arrives while one is awaiting, so two scans
            // never write into networks and history together.
            if (scanning) return;
            scanning = true;
            lblScan.Text = "Recherche des réseaux…";
            try
            {
                var wi = iface ?? Wlan.MainInterface();
                if (wi == null) { lblScan.Text = "Aucune carte Wi-Fi."; return; }
                // L'analyse et l'attente se font hors de l'écran.
                var raw = await System.Threading.Tasks.Task.Run(() =>
                {
                    Wlan.Scan(wi.Id);
                    // The scan request returns before the driver has finished listening on every
                    // channel; the 3.5 s wait runs on a worker thread so the window keeps
                    // repainting, and the list read afterwards holds the fresh results.
                    System.Threading.Thread.Sleep(3500);
                    return Wlan.Networks(wi.Id);
                });
                // One timestamp is shared by every entry of this pass, so the 60 s expiry below
                // compares all networks against the same instant.
                var now = DateTime.Now;
                foreach (BssEntry e in raw)
                {
                    var n = Net.From(e);
                    // Net.From builds a new object each pass; only FirstSeen is carried over from
                    // the previous one, so "Vu depuis" keeps the first sighting while every other
                    // field reflects the latest scan.
                    if (networks.TryGetValue(n.Bssid, out Net old)) n.FirstSeen = old.FirstSeen;
                    n.LastSeen = now;
                    networks[n.Bssid] = n;
                    if (!history.TryGetValue(n.Bssid, out List<int> h)) history[n.Bssid] = h = new List<int>();
                    h.Add(n.Rssi);
                    // History keeps at most 60 readings per BSSID, the oldest dropped first; at
                    // one scan every 10 s that is about ten minutes of signal for the sparkline.
                    if (h.Count > 60) h.RemoveAt(0);
                }
                // Un réseau qui n'apparaît plus depuis un moment est sorti de portée.
                foreach (string b in networks.Where(x => (now - x.Value.LastSeen).TotalSeconds > 60).Select(x => x.Key).ToList())
                    networks.Remove(b);

                lastScan = now;
                lblScan.Text = string.Format("Actualisé à {0:HH:mm:ss} · toutes les 10 s", now);
                // Connection and list are refreshed after the merge so the connected BSSID can be
                // matched to a fresh Net for vendor, band, load and roaming.
                RefreshConnection();
                FillList();
                ShowDetail();
            }
            catch (WlanException ex) when (ex.LocationDenied)
            {
                LocationDenied();
                lblScan.Text = "Localisation coupée : liste des réseaux bloquée par Windows.";
            }
            catch (Exception ex) { lblScan.Text = "Recherche impossible : " + ex.Message; }
            finally { scanning = false; }
        }

        void FillList()
        {
            string q = search.Text.Trim().ToLowerInvariant();
            IEnumerable<Net> shown = networks.Values
                .Where(n => band == "" || n.Band == band)
                .Where(n => q == "" || n.Ssid.ToLowerInvariant().Contains(q) || n.Bssid.Contains(q) || n.Vendor.ToLowerInvariant().Contains(q));

            Func<Net, object> key;
            switch (sortColumn)
            {
                case 0: key = n => n.Name; break;
                case 2: key = n => n.Channel; break;
                case 3: key = n => n.Freq; break;
                case 4: key = n => n.Width; break;
                case 5: key = n => n.Gen; break;
                case 6: key = n => n.Security; break;
                case 7: key = n => n.Bssid; break;
                case 8: key = n => n.Vendor; break;
                // Column 1 (Signal) and any unknown index sort by RSSI.
                default: key = n => n.Rssi; break;
            }
            // The connected BSSID always sorts first whatever the chosen column; the user's sort
            // applies only as the secondary key.
            var ordered = shown.OrderByDescending(n => n.Bssid == list.Connected);   // toujours la mienne en tête
            ordered = sortDesc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);

            // The first visible row is noted before the list is rebuilt and restored after, so the
            // 10 s refresh does not jump the view back to the top; it is clamped when the list has
            // shrunk.
            int top = list.TopItem?.Index ?? 0;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Net n in ordered)
            {
                var it = new ListViewItem(new[]
                {
                    n.Name, "", n.Channel.ToString(), Radio.BandLabel(n.Band), n.Width + " MHz", n.GenLabel,
                    n.Security, n.Bssid, n.Vendor != "" ? n.Vendor : (n.Virtual ? "(adresse virtuelle)" : ""),
                }) { Tag = n };
                list.Items.Add(it);
                if (n.Bssid == selected) it.Selected = true;
            }
            list.EndUpdate();
            if (list.Items.Count > 0) { try { list.TopItem = list.Items[Math.Min(top, list.Items.Count - 1)]; } catch { } }

            int all = networks.Count, visible = list.Items.Count;
            lblCount.Text = visible == all ? "Réseaux autour (" + all + ")" : string.Format("Réseaux autour ({0} sur {1})", visible, all);
            // Until the user picks a network, the detail panel follows the connected access point.
            if (selected == "" && conn != null) { selected = conn.Bssid; ShowDetail(); }
        }

        #endregion

        #region Panneau de détail

        Control BuildDetail()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 16) };
            dGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            dGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            dCopy.Click += (s, e) => Copy(selected);

            var help = new Label
            {
                Dock = DockStyle.Bottom, Height = 40, ForeColor = Theme.Muted,
                Font = Theme.Font(8.75f),
                Text = "Clique sur un réseau de la liste pour voir son détail. Les colonnes se trient d'un clic.",
            };
            card.Controls.AddRange(new Control[]
            {
                help, dCopy, new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Card },
                spark, dGrid, dSignal, dSub, dTitle,
            });
            return card;
        }

        void ShowDetail()
        {
            // The selection is kept by BSSID; if that network has expired from the dictionary, the
            // panel falls back to the empty state.
            if (selected == "" || !networks.TryGetValue(selected, out Net n))
            {
                dTitle.Text = "Aucun réseau choisi";
                dSub.Text = "";
                dSignal.Text = "";
                dGrid.Controls.Clear();
                spark.Values = new List<int>();
                spark.Invalidate();
                dCopy.Visible = false;
                return;
            }
            bool mine = conn != null && n.Bssid == conn.Bssid;
            // An empty SSID is excluded so that two hidden networks are not treated as the same
            // network.
            bool sameSsid = conn != null && n.Ssid == conn.Ssid && n.Ssid != "";

            dTitle.Text = n.Name;
            dSub.Text = mine ? "● Ta borne actuelle" : (sameSsid ? "Même réseau que toi (autre borne ou autre bande)" : "Réseau voisin");
            dSub.ForeColor = mine ? Theme.Good : Theme.Muted;
            dSignal.Text = n.Rssi + " dBm";
            dSignal.ForeColor = Theme.ForRssi(n.Rssi);

            // Qui parle sur le même canal : c'est LA cause des déconnexions.
            var same = networks.Values.Where(x => x.Bssid != n.Bssid && x.Overlaps(n)).ToList();

            var rows = new List<(string, string)>
            {
                ("Qualité", Radio.Quality(n.Rssi) + " (" + n.Quality + " %)"),
                ("Adresse MAC", n.Bssid),
                ("Fabricant", n.Vendor != "" ? n.Vendor : "inconnu"),
                ("Adresse", n.Virtual ? "virtuelle (créée par la borne)" : "matérielle"),
                ("Bande · canal", Radio.BandLabel(n.Band) + " · canal " + n.Channel + (n.Band == "5" && n.Channel >= 52 && n.Channel <= 144 ? " (DFS)" : "")),
                ("Fréquence", n.Freq + " MHz"),
                ("Largeur", n.Width + " MHz"),
                ("Norme", n.GenLabel),
                ("Sécurité", n.Security),
                ("Même canal", same.Count == 0 ? "personne d'autre" :
                    same.Count + " réseau(x) : " + string.Join(", ", same.OrderByDescending(x => x.Rssi).Select(x => x.Name).Distinct().Take(3))),
                ("Clients · charge", n.Stations.HasValue ? n.Stations + " appareil(s) · " + n.Utilization + " %" : "non annoncé"),
                ("Roaming", n.RoamLabel != "" ? n.RoamLabel : "aucune aide"),
                ("Vu depuis", n.FirstSeen.ToString("HH:mm:ss")),
            };
            // Only 1, 6 and 11 avoid overlap on 2.4 GHz; any other channel in that band gets the
            // advice row.
            if (n.Band == "2.4" && n.Channel != 1 && n.Channel != 6 && n.Channel != 11)
                rows.Add(("Conseil", "canal hors 1/6/11 : il chevauche ses voisins"));

            dGrid.SuspendLayout();
            dGrid.Controls.Clear();
            // The grid is rebuilt from scratch for each selection, with one row per pair, so the
            // row count follows the advice row when it is present.
            dGrid.RowCount = rows.Count;
            foreach (var (k, v) in rows)
            {
                dGrid.Controls.Add(new Label
                {
                    Text = k, AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Font(9f),
                    Margin = new Padding(0, 4, 6, 4),
                });
                dGrid.Controls.Add(new Label
                {
                    Text = v, AutoSize = true, MaximumSize = new Size(190, 0), ForeColor = Theme.Ink,
                    Font = k == "Adresse MAC" ? Theme.Mono(10f, FontStyle.Bold) : Theme.Font(9.5f, FontStyle.Bold),
                    Margin = new Padding(0, 4, 0, 4),
                });
            }
            dGrid.ResumeLayout();

            // The sparkline receives a copy, so later scans appending to the stored history do not
            // change a drawing in progress.
            spark.Values = history.TryGetValue(n.Bssid, out List<int> h) ? new List<int>(h) : new List<int>();
            spark.Invalidate();
            dCopy.Visible = true;
        }

        #endregion

        void RunTest()
        {
            if (conn == null)
            {
                MessageBox.Show(this, "Le PC n'est connecté à aucun réseau Wi-Fi.", "Tester ma connexion",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // La borne actuelle est avec ses voisins : elle PEUT apparaître dans la liste des
            // réseaux même quand ce n'est pas elle qu'on mesure. On ne la retire jamais.
            networks.TryGetValue(conn.Bssid, out Net me);
            using (var t = new TestForm(iface, me, networks.Values.ToList()))
            {
                t.ShowDialog(this);
            }
        }
    }
}
