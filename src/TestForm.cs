using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MesureWifi
{
    /// <summary>
    /// "Tester ma connexion" — déroule les mesures une à une en montrant
    /// l'avancement, puis affiche la note (A à E) et les critères détaillés,
    /// le tout sans jamais bloquer l'interface.
    /// </summary>
    public sealed class TestForm : Form
    {
        readonly WlanInterface iface;
        readonly Net net;
        readonly List<Net> scan;
        readonly CancellationTokenSource cts = new CancellationTokenSource();

        readonly Panel stepsPanel = new Panel { Dock = DockStyle.Top, Height = 250, BackColor = Theme.Card };
        readonly (string Text, Label Value)[] steps;
        readonly Panel resultHead = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Card, Visible = false };
        readonly FlowLayoutPanel items = new FlowLayoutPanel
            { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Card };
        readonly FlatBtn close = new FlatBtn("Arrêter", false);

        Verdict verdict;
        string grade = "?";

        public TestForm(WlanInterface iface, Net net, List<Net> scan)
        {
            this.iface = iface; this.net = net; this.scan = scan;
            Text = "Tester ma connexion"; Font = Theme.Font(10);
            Size = new Size(720, 760); MinimumSize = new Size(600, 560);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = false;
            BackColor = Theme.Bg;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var titles = new[]
            {
                "Connexion Wi-Fi", "Latence vers la box (50 envois)", "Latence vers Internet (25 envois)",
                "Débit descendant (8 s)", "Débit montant (8 s)"
            };
            steps = Array.ConvertAll(titles, t => (t, new Label
            {
                AutoSize = false, Width = 260, Height = 22, TextAlign = ContentAlignment.MiddleRight,
                Font = Theme.Mono(10), ForeColor = Theme.Muted, Text = "en attente"
            }));
            for (int i = 0; i < steps.Length; i++)
            {
                var row = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Card };
                var name = new Label { Text = steps[i].Text, AutoSize = true, Location = new Point(0, 10), Font = Theme.Font(10.5f), ForeColor = Theme.Ink };
                steps[i].Value.Dock = DockStyle.Right;
                row.Controls.Add(name); row.Controls.Add(steps[i].Value);
                // Docked controls are laid out from the back of the z-order. Bringing each new row
                // to the front keeps the rows in title order, and the hint label added afterwards
                // docks at the very top.
                stepsPanel.Controls.Add(row); row.BringToFront();
            }
            stepsPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = 46, ForeColor = Theme.Muted, Font = Theme.Font(9.5f),
                Text = "Reste immobile pendant le test (environ 40 secondes)."
            });

            resultHead.Paint += PaintResult;
            var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 14) };
            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Card, Padding = new Padding(0, 8, 0, 0) };
            // One button does both jobs. While its text is "Arrêter" it cancels the run, and every
            // ending of Run on a live form switches it to "Fermer".
            close.Click += (_, _) => { if (close.Text == "Arrêter") cts.Cancel(); else Close(); };
            foot.Controls.Add(close);
            // The Fill panel is added first so it docks last and takes only the space left by the
            // header, steps panel and footer.
            card.Controls.Add(items); card.Controls.Add(resultHead); card.Controls.Add(stepsPanel); card.Controls.Add(foot);
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14), BackColor = Theme.Bg };
            root.Controls.Add(card);
            Controls.Add(root);

            // A top-down FlowLayoutPanel does not stretch its children, so each row's width is set
            // by hand here and when the row is created.
            items.Resize += (_, _) => { foreach (Control c in items.Controls) c.Width = items.ClientSize.Width - 6; };
            Shown += async (_, _) => await Run();
            // Closing mid-test cancels the token so the background measurement stops instead of
            // running on.
            FormClosing += (_, _) => cts.Cancel();
        }

        /// <summary>
        /// Called from the worker thread, so the update is posted to the UI thread. It is skipped
        /// once the form is disposed, since BeginInvoke needs a live handle. With no colour given,
        /// the accent colour marks an in-progress figure.
        /// </summary>
        void Step(int i, string text, Color? color = null)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() => { steps[i].Value.Text = text; steps[i].Value.ForeColor = color ?? Theme.Accent; }));
        }

        async Task Run()
        {
            var ct = cts.Token;
            TestData d = null;
            try
            {
                // All measurements run off the UI thread. A cancellation before the task starts
                // also ends in the OperationCanceledException handler below.
                d = await Task.Run(() =>
                {
                    var data = new TestData { Net = net, Scan = scan };
                    // Losing the association is turned into an exception so its message reaches
                    // the warning box.
                    data.Conn = Wlan.Current(iface.Id, out _) ?? throw new Exception("Le PC n'est plus connecté au Wi-Fi.");
                    data.Client = ClientInfo.For(iface);
                    Step(0, data.Conn.Ssid + " · " + (data.Conn.Rssi.HasValue ? data.Conn.Rssi + " dBm" : "?"), Theme.Good);

                    // An empty gateway skips the local latency series, and data.Gateway stays
                    // unset.
                    if (data.Client.Gateway != "")
                    {
                        var g = Pinger.Series(data.Client.Gateway, 50, 100, ct, (k, _) => Step(1, k + "/50"));
                        data.Gateway = PingStats.Of(g);
                        Step(1, Pinger.Summary(g), Theme.Good);
                    }
                    else Step(1, "box introuvable", Theme.Warn);
                    // Cancellation is checked between steps, so a stop request takes effect once
                    // the current series returns.
                    ct.ThrowIfCancellationRequested();

                    var inet = Pinger.Series(Api.Cfg.PingHost, 25, 150, ct, (k, _) => Step(2, k + "/25"));
                    data.Internet = PingStats.Of(inet);
                    Step(2, Pinger.Summary(inet), Theme.Good);
                    ct.ThrowIfCancellationRequested();

                    var down = Speed.Down(8, 4, ct, v => Step(3, string.Format("{0:0.0} Mb/s", v)));
                    // A rate below 0.1 Mb/s with an error recorded counts as an unreachable
                    // server. A low rate without an error is kept as a real measurement.
                    if (down < 0.1 && Speed.LastError != "") { data.SpeedError = Speed.LastError; Step(3, "serveur injoignable", Theme.Warn); }
                    else { data.Down = down; Step(3, string.Format("{0:0.0} Mb/s", down), Theme.Good); }
                    ct.ThrowIfCancellationRequested();

                    // Upload runs only when download recorded no error.
                    if (data.SpeedError == "")
                    {
                        var up = Speed.Up(8, 3, ct, v => Step(4, string.Format("{0:0.0} Mb/s", v)));
                        if (up < 0.1 && Speed.LastError != "") { data.SpeedError = Speed.LastError; Step(4, "serveur injoignable", Theme.Warn); }
                        else { data.Up = up; Step(4, string.Format("{0:0.0} Mb/s", up), Theme.Good); }
                    }
                    else Step(4, "ignoré", Theme.Muted);
                    return data;
                }, ct);
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed) { close.Text = "Fermer"; Text = "Test arrêté"; }
                return;
            }
            catch (Exception x)
            {
                if (!IsDisposed)
                {
                    close.Text = "Fermer";
                    MessageBox.Show(this, x.Message, "Tester ma connexion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            // The form may have been closed while the task was awaited.
            if (IsDisposed) return;
            ShowResult(Check.Evaluate(d));
        }

        void ShowResult(Verdict v)
        {
            // PaintResult reads these fields and draws nothing until verdict is set.
            verdict = v; grade = v.Grade;
            stepsPanel.Visible = false; resultHead.Visible = true; resultHead.Invalidate();
            close.Text = "Fermer";
            items.SuspendLayout();
            string current = null;
            foreach (var it in v.Items)
            {
                // A header is inserted whenever the group changes, so items must arrive grouped. A
                // group that appears in two separate runs gets two headers.
                if (it.Group != current)
                {
                    current = it.Group;
                    items.Controls.Add(new Label
                    {
                        Text = current.ToUpperInvariant(), AutoSize = true, Font = Theme.Font(8, FontStyle.Bold),
                        ForeColor = Theme.Muted, Margin = new Padding(0, 10, 0, 2)
                    });
                }
                // When advice exists it replaces the plain text, and the last argument marks the
                // row as advice.
                items.Controls.Add(new ItemRow(it.Status, it.Label, it.Value, it.Advice != "" ? it.Advice : it.Text, it.Advice != "")
                    { Width = items.ClientSize.Width - 6 });
            }
            items.ResumeLayout();
        }

        void PaintResult(object sender, PaintEventArgs e)
        {
            if (verdict == null) return;
            Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Any grade outside A–E, including the initial "?", falls back to the line colour.
            Color c = grade == "A" ? Theme.Good : grade == "B" ? Color.FromArgb(92, 158, 31)
                : grade == "C" ? Color.FromArgb(192, 138, 0) : grade == "D" ? Color.FromArgb(208, 96, 26)
                : grade == "E" ? Theme.Bad : Theme.Line;
            using (var p = Theme.Round(new RectangleF(0f, 4f, 80, 80), 18)) using (var b = new SolidBrush(c)) g.FillPath(b, p);
            // Dark text on the C background, white on every other grade.
            TextRenderer.DrawText(g, grade, Theme.Font(30, FontStyle.Bold), new Rectangle(0, 4, 80, 80),
                grade == "C" ? Color.FromArgb(43, 31, 0) : Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, verdict.Text, Theme.Font(15, FontStyle.Bold), new Rectangle(98, 14, resultHead.Width - 100, 32), Theme.Ink, TextFormatFlags.EndEllipsis);
            // The score prefix is left out when the verdict has no score.
            TextRenderer.DrawText(g, (verdict.Score.HasValue ? verdict.Score + "/100 · " : "") + "Wi-Fi + connexion Internet, mesurés depuis ce PC",
                Theme.Font(9.5f), new Point(100, 52), Theme.Muted);
        }
    }
}
