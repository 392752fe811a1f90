using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MesureWifi.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Reads one cell of the connection card from the private map of value labels, keyed by
        /// names such as ssid or gw.
        /// </summary>
        static string Cell(MainForm f, string key) { return Ui.Get<Dictionary<string, Label>>(f, "connValues")[key].Text; }
        static NetList List(MainForm f) { return Ui.Get<NetList>(f, "list"); }
        /// <summary>
        /// Each list item carries its Net in Tag. The BSSID identifies rows even where SSIDs repeat
        /// or are hidden.
        /// </summary>
        static string[] Names(MainForm f) { return List(f).Items.Cast<ListViewItem>().Select(i => ((Net)i.Tag).Bssid).ToArray(); }

        static string Detail(MainForm f, string row)
        {
            // Relies on the detail grid holding each row's label immediately followed by its
            // value. Returns the text after the label, or null when the row is absent.
            var cells = Ui.Get<TableLayoutPanel>(f, "dGrid").Controls.Cast<Control>().Select(c => c.Text).ToList();
            int i = cells.IndexOf(row);
            return i < 0 ? null : cells[i + 1];
        }

        [Fact]
        public void Start_ShowsTheConnectionReadFromTheStandIn()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                Assert.True(f.Visible);
                Assert.Equal("Mesure Wi-Fi", f.Text);
                Assert.Equal("Maison", Ui.Get<Label>(f, "lblConnTitle").Text);
            }
        }

        [Fact]
        public void ConnectionCard_FillsTheTwelveCells()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                // Every expected value comes from the connection lines of the sample file.
                Assert.Equal(-52, Ui.Get<SignalGauge>(f, "gauge").Rssi);
                Assert.StartsWith("Connecté · signal très bon · qualité Windows 92 %", Ui.Get<Label>(f, "lblConnSub").Text);
                // The gateway cell shows a dash: the same missing gateway that makes the test
                // window report box introuvable.
                Assert.Equal(new[] { "Maison", "00:07:cb:12:34:56", "FREEBOX SAS", "5 GHz · canal 36", "80 MHz · Wi-Fi 6", "WPA2/WPA3",
                    "960 / 1201 Mb/s", "24 % · 5 appareil(s)", "802.11k/v/r", "127.0.0.1", "—" },
                    new[] { "ssid", "bssid", "vendor", "band", "width", "security", "rate", "load", "roam", "ip", "gw" }.Select(k => Cell(f, k)));
            }
        }

        [Fact]
        public void ConnectionCard_FollowsNotConnectedDeniedAndNoCard()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                var title = Ui.Get<Label>(f, "lblConnTitle");
                var banner = Ui.Get<Panel>(f, "banner");
                // Without connection lines the card shows its empty state: no gauge value and a
                // dash in the cells, checked here on the SSID.
                Stub.Write(l => l.StartsWith("connection"));
                Ui.Call(f, "RefreshConnection");
                Assert.Equal("Pas connecté au Wi-Fi", title.Text);
                Assert.Null(Ui.Get<SignalGauge>(f, "gauge").Rssi);
                Assert.Equal("—", Cell(f, "ssid"));

                // Appending denied keeps the data but marks access as refused. The card shows the
                // refusal, the location banner appears, and a scan reports the blocked list.
                Stub.Write(null, "denied");
                Ui.Call(f, "RefreshConnection");
                Assert.Equal("Accès au Wi-Fi refusé par Windows", title.Text);
                Assert.True(banner.Visible);
                Ui.Scan(f);
                Assert.Equal("Localisation coupée : liste des réseaux bloquée par Windows.", Ui.Get<Label>(f, "lblScan").Text);

                // Restoring the plain sample hides the banner again.
                Stub.Write();
                Ui.Call(f, "RefreshConnection");
                Assert.False(banner.Visible);
                Assert.Equal("Maison", title.Text);

                // Without interface lines there is no card; the refresh is called twice before the
                // title is checked.
                Stub.Write(l => l.StartsWith("interface"));
                Ui.Call(f, "RefreshConnection");
                Ui.Call(f, "RefreshConnection");
                Assert.Equal("Aucune carte Wi-Fi", title.Text);
            }
        }

        [Fact]
        public void Networks_ListsCountsAndExpires()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                // The sample holds seven networks, shown in nine columns.
                Assert.Equal(7, List(f).Items.Count);
                Assert.Equal(9, List(f).Columns.Count);
                Assert.Equal("Réseaux autour (7)", Ui.Get<Label>(f, "lblCount").Text);
                var hidden = List(f).Items.Cast<ListViewItem>().Single(i => i.Text == "(réseau masqué)");
                // A hidden network shows a placeholder name, an empty second column and a
                // virtual-address note in place of a maker.
                Assert.Equal(new[] { "(réseau masqué)", "", "100", "5 GHz", "80 MHz", "Wi-Fi 5", "WPA entreprise", "a6:5e:60:01:02:03", "(adresse virtuelle)" },
                    hidden.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                // A network gone from the air stays listed until 60 s have passed since it was last seen.
                var nets = Ui.Get<Dictionary<string, Net>>(f, "networks");
                // CafeLibre, whose BSSID is d0:37:45:10:20:30, leaves the file but stays listed,
                // because it was seen less than 60 s ago.
                Stub.Write(l => l.Contains("CafeLibre"));
                Ui.Scan(f);
                Assert.Equal(7, List(f).Items.Count);
                // Backdating LastSeen to 61 s ago puts it past the limit, so the next scan drops
                // it and the counter reads 6.
                nets["d0:37:45:10:20:30"].LastSeen = DateTime.Now.AddSeconds(-61);
                Ui.Scan(f);
                Assert.Equal("Réseaux autour (6)", Ui.Get<Label>(f, "lblCount").Text);
                // Three readings for the connected BSSID match the scans run so far: the one Open
                // waits for and the two above.
                Assert.Equal(3, Ui.Get<Dictionary<string, List<int>>>(f, "history")["00:07:cb:12:34:56"].Count);

                // Without an interface the scan fails, and the label starts with the failure text.
                Stub.Write(l => l.StartsWith("interface"));
                Ui.Scan(f);
                Assert.StartsWith("Recherche impossible : ", Ui.Get<Label>(f, "lblScan").Text);
            }
        }

        [Fact]
        public void Filters_ByBandAndSearch()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                RadioButton Band(string text) { return Ui.All(f).OfType<RadioButton>().Single(r => r.Text == text); }
                // Three of the seven networks are on 5 GHz. While a filter hides rows, the counter
                // shows both numbers.
                Band("5 GHz").Checked = true;
                Assert.Equal("Réseaux autour (3 sur 7)", Ui.Get<Label>(f, "lblCount").Text);
                Band("Toutes").Checked = true;
                // Freebox matches the two rows whose maker is FREEBOX SAS, though the connected
                // SSID is Maison. VOISIN in capitals still finds two rows. So the search looks
                // past the SSID and ignores case.
                Ui.Get<TextBox>(f, "search").Text = "Freebox";
                Assert.Equal(new[] { "00:07:cb:12:34:56", "00:07:cb:12:34:57" }, Names(f));
                Ui.Get<TextBox>(f, "search").Text = "VOISIN";
                Assert.Equal(2, List(f).Items.Count);
            }
        }

        [Fact]
        public void Sort_ByColumnKeepsTheConnectedFirst()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                // The default order puts the connected BSSID first.
                Assert.Equal(new[] { "00:07:cb:12:34:56", "00:07:cb:12:34:57", "38:94:ed:70:70:70" }, Names(f).Take(3));
                // Column 2 is the channel column; the hidden network shows 100 there. The first
                // click sorts ascending, and the second reverses it, bringing channel 100 to the
                // top. The connected network stays first both times.
                Ui.Call(List(f), "OnColumnClick", new ColumnClickEventArgs(2));
                Assert.Equal(new[] { "00:07:cb:12:34:56", "f8:08:4f:aa:bb:01", "00:07:cb:12:34:57" }, Names(f).Take(3));
                Ui.Call(List(f), "OnColumnClick", new ColumnClickEventArgs(2));
                Assert.Equal(new[] { "00:07:cb:12:34:56", "a6:5e:60:01:02:03", "80:20:da:44:55:66" }, Names(f).Take(3));
            }
        }

        [Fact]
        public void Detail_ShowsTheConnectedThenTheSelectedNetwork()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                // Before any selection the panel describes the connected network.
                Assert.Equal("● Ta borne actuelle", Ui.Get<Label>(f, "dSub").Text);
                Assert.Equal("1 réseau(x) : Voisin-5G", Detail(f, "Même canal"));

                // This extra scan gives each network a second signal reading, so the sparkline
                // below holds two values.
                Ui.Scan(f);
                List(f).Items.Cast<ListViewItem>().Single(i => i.Text == "Voisin-2G").Selected = true;
                Assert.Equal("Voisin-2G", Ui.Get<Label>(f, "dTitle").Text);
                Assert.Equal("1 réseau(x) : Maison", Detail(f, "Même canal"));
                // Voisin-2G's channel lies outside 1/6/11, so an advice row appears. The hidden
                // network gets none, so Detail returns null.
                Assert.Equal("canal hors 1/6/11 : il chevauche ses voisins", Detail(f, "Conseil"));
                Assert.Equal(new List<int> { -75, -75 }, Ui.Get<Sparkline>(f, "spark").Values);

                List(f).Items.Cast<ListViewItem>().Single(i => i.Text == "(réseau masqué)").Selected = true;
                // The hidden network's channel 100 is tagged DFS, and its address is described as
                // virtual.
                Assert.Equal("5 GHz · canal 100 (DFS)", Detail(f, "Bande · canal"));
                Assert.Equal("virtuelle (créée par la borne)", Detail(f, "Adresse"));
                Assert.Null(Detail(f, "Conseil"));
            }
        }

        [Fact]
        public void Copy_PutsTheMacOnTheClipboard()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                // Calls OnClick by reflection to simulate a click on the BSSID cell. The status
                // label confirms the copy, and the clipboard holds the address.
                Ui.Call(Ui.Get<Dictionary<string, Label>>(f, "connValues")["bssid"], "OnClick", EventArgs.Empty);
                Assert.Equal("« 00:07:cb:12:34:56 » copié.", Ui.Get<Label>(f, "lblScan").Text);
                Assert.Equal("00:07:cb:12:34:56", Clipboard.GetText());

                List(f).Items.Cast<ListViewItem>().Single(i => i.Text == "CafeLibre").Selected = true;
                // The detail panel's copy button copies the selected network's BSSID, not the
                // connected one.
                Ui.Get<FlatBtn>(f, "dCopy").PerformClick();
                Assert.Equal("« d0:37:45:10:20:30 » copié.", Ui.Get<Label>(f, "lblScan").Text);
            }
        }
    }
}
