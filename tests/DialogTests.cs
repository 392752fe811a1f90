/*
 * Drives the test window and the settings window end to end through reflection and the
 * modal-polling helper. A full run against the local speed server must end in a graded verdict,
 * and a run can be stopped. A run without a Wi-Fi connection is refused with a message box. The
 * settings window saves only an http address.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MesureWifi.Tests
{
    public class DialogTests
    {
        [Fact]
        public void Test_RunsTheFiveStepsToAGrade()
        {
            Stub.Write();
            using (var server = new SpeedServer())
            using (var f = Ui.Open())
            {
                Api.Cfg.SpeedServer = server.Url;
                Api.Cfg.PingHost = "127.0.0.1";
                Verdict v = null;
                string[] steps = null;
                // RunTest opens the test window modally and blocks. The callback waits until the
                // close button reads Fermer, which marks the end of the run, then copies the
                // verdict and step texts before closing the window.
                Ui.Modal(() => Ui.Call(f, "RunTest"), w =>
                {
                    if (!(w is TestForm t) || Ui.Get<FlatBtn>(t, "close").Text != "Fermer") return;
                    v = Ui.Get<Verdict>(t, "verdict");
                    steps = Ui.Get<(string, Label)[]>(t, "steps").Select(s => s.Item2.Text).ToArray();
                    t.Close();
                });
                Assert.Equal(new[] { "Maison · -52 dBm", "box introuvable" }, steps.Take(2));
                Assert.Matches(@"^\d+ ms · gigue \d+ ms · 0 % perdus$", steps[2]);
                // Either decimal mark is accepted, so the check holds whichever separator the
                // speed formatting uses.
                Assert.All(steps.Skip(3), s => Assert.Matches(@"^\d+[.,]\d Mb/s$", s));
                Assert.Matches("^[A-E]$", v.Grade);
                Assert.NotNull(v.Score);
                Assert.Equal(new[] { "Wi-Fi", "Box", "Internet" }, v.Items.Select(i => i.Group).Distinct());
                // A download from the loopback server is expected to rate as Good.
                Assert.Contains(v.Items, i => i.Label == "Débit descendant" && i.Status == Status.Good);
            }
        }

        [Fact]
        public void Test_StopsOnArreterAndNeedsAConnection()
        {
            Stub.Write();
            using (var f = Ui.Open())
            {
                Api.Cfg.PingHost = "127.0.0.1";
                string title = null;
                // While the run is in progress the button reads Arrêter and is clicked. On a later
                // tick the label has changed, so the window title is read and the window closed.
                Ui.Modal(() => Ui.Call(f, "RunTest"), w =>
                {
                    if (!(w is TestForm t)) return;
                    var close = Ui.Get<FlatBtn>(t, "close");
                    if (close.Text == "Arrêter") close.PerformClick();
                    else { title = t.Text; t.Close(); }
                });
                Assert.Equal("Test arrêté", title);

                // Removing the connection lines and refreshing leaves the main window with no
                // Wi-Fi connection, so RunTest must show a message box and no test window.
                Stub.Write(l => l.StartsWith("connection"));
                Ui.Call(f, "RefreshConnection");
                string box = null;
                Ui.Modal(() => Ui.Call(f, "RunTest"), w =>
                {
                    Assert.False(w is TestForm);
                    if (Ui.IsMessageBox(w)) { box = w.Text; w.Close(); }
                });
                Assert.Equal("Tester ma connexion", box);
            }
        }

        [Fact]
        public void Settings_SavesAnHttpAddressAndRefusesAnother()
        {
            Stub.Write();
            using (var s = new SettingsForm())
            {
                s.Show();
                Assert.Contains(Ui.All(s), c => c.Text == "Ouvrir les réglages de localisation");
                Assert.Contains(Ui.All(s), c => c.Text.StartsWith("Mesure Wi-Fi 3.0.0"));
                // Surrounding spaces and the trailing slash are expected to be stripped before
                // saving, as the Config.Load check below confirms.
                Ui.All(s).OfType<TextBox>().Single().Text = " http://127.0.0.1:8080/ ";
                Ui.All(s).OfType<FlatBtn>().Single(b => b.Text == "Enregistrer").PerformClick();
                // A valid save hides the window.
                Assert.False(s.Visible);
            }
            Assert.Equal("http://127.0.0.1:8080", Config.Load().SpeedServer);
            // Keeps the saved text so the test can show that the refused save leaves the file
            // unchanged.
            string saved = File.ReadAllText(Stub.SettingsFile);

            using (var s = new SettingsForm())
            {
                s.Show();
                Ui.All(s).OfType<TextBox>().Single().Text = "ftp://127.0.0.1";
                string box = null;
                // An address with another scheme is refused with a message box titled Réglages.
                // The window stays visible, and neither the file nor the in-memory setting
                // changes.
                Ui.Modal(() => Ui.All(s).OfType<FlatBtn>().Single(b => b.Text == "Enregistrer").PerformClick(),
                    w => { if (Ui.IsMessageBox(w)) { box = w.Text; w.Close(); } });
                Assert.Equal("Réglages", box);
                Assert.True(s.Visible);
            }
            Assert.Equal(saved, File.ReadAllText(Stub.SettingsFile));
            Assert.Equal("http://127.0.0.1:8080", Api.Cfg.SpeedServer);
        }
    }
}
